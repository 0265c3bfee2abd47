using System.Runtime.InteropServices;

namespace PCProxyLib
{
    /// <summary>
    /// One of the redirector's tables, as DataController.GetTable hands it out. BulkAdd takes
    /// entries separated by ','; nothing is kept until Commit.
    /// </summary>
    [ComImport, Guid("B721C510-CD9C-4E6E-90B9-04B051612BE6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface DataTable
    {
        void Clear();
        void AddString(string value);
        void AddStringIdx(string index, string value);
        void BulkAdd(string values);
        void Commit();
    }
}
