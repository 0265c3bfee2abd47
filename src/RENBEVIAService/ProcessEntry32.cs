/*
 * Interop layouts for two Win32 structures, the Toolhelp process entry and SYSTEMTIME; Sequential
 * layout keeps fields in declared order so they line up with native memory.
 */
using System;

using System.Runtime.InteropServices;

namespace RENBEVIAService
{
    [StructLayout(LayoutKind.Sequential)]
    public struct ProcessEntry32 
    {
        /// <summary>
        /// Must hold the struct's marshalled byte size, such as
        /// Marshal.SizeOf(typeof(ProcessEntry32)), before Process32First fills it.
        /// </summary>
        public uint Size;
        public uint Usage;
        public uint ID;
        public IntPtr DefaultHeapID;
        public uint ModuleID;
        public uint Threads;
        public uint ParentProcessID;
        public int PriorityClassBase;
        public uint Flags;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string ExeFilename;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEMTIME
    {
        /// <summary>
        /// Each field is marshalled as a 16-bit WORD; values such as years fit within short's
        /// positive range.
        /// </summary>
        [MarshalAs(UnmanagedType.U2)]
        public short Year;
        [MarshalAs(UnmanagedType.U2)]
        public short Month;
        [MarshalAs(UnmanagedType.U2)]
        public short DayOfWeek;
        [MarshalAs(UnmanagedType.U2)]
        public short Day;
        [MarshalAs(UnmanagedType.U2)]
        public short Hour;
        [MarshalAs(UnmanagedType.U2)]
        public short Minute;
        [MarshalAs(UnmanagedType.U2)]
        public short Second;
        [MarshalAs(UnmanagedType.U2)]
        public short Milliseconds;
    }
}
