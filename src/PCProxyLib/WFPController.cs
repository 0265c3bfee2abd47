using System.Runtime.InteropServices;

namespace PCProxyLib
{
    /// <summary>
    /// Installs and removes the redirector's two ways of intercepting traffic: its WFP driver, and
    /// its Winsock LSP in the 32-bit (x64 = 0) or 64-bit (x64 = 1) catalog. IsWFPInstalled gives a
    /// count above 0 when the driver is installed.
    /// </summary>
    [ComImport, Guid("4B6723E7-F104-418A-A574-A1F9D4D4E81E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface WFPController
    {
        int IsWFPInstalled();
        void InstallWFP();
        void UninstallWFP();
        void RegisterLSP(int x64);
        void RemoveLSP(int x64);
    }
}
