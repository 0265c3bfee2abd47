using System.Runtime.InteropServices;

namespace PCProxyLib
{
    /// <summary>
    /// Reports whether the redirector's WFP driver is installed; a count above 0 means installed.
    /// </summary>
    [ComImport, Guid("4B6723E7-F104-418A-A574-A1F9D4D4E81E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface WFPController
    {
        int IsWFPInstalled();
    }
}
