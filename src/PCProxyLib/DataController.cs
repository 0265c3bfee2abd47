using System.Runtime.InteropServices;

namespace PCProxyLib
{
    /// <summary>
    /// The redirector's controller. GetSeed and Initialize must be called first, with the answer
    /// PCProxy computes from the seed; the enable flag and the tables take effect on Save.
    /// </summary>
    [ComImport, Guid("6D58C4F4-E643-4E92-A221-1002AB08ECDD"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface DataController
    {
        int GetSeed();
        void Initialize(string answer);
        void SetEnable(int enable);
        int IsEnabled();
        DataTable GetTable(_Tables table);
        void Save();
        void StopProcess();
    }
}
