using System.Runtime.InteropServices;

namespace PCProxyLib
{
    /// <summary>
    /// The redirector's tamper protection. Start and Stop return 1 on success.
    /// </summary>
    [ComImport, Guid("4E993DCC-2AF8-4B5A-B41E-7538A1F96A05"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface WatchDog
    {
        int GetSeed();
        void Initialize(string answer);
        int Start();
        int Stop();
    }
}
