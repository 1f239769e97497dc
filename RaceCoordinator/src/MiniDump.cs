/*
 * Writes a dump of the running process to a caller-supplied file handle by calling dbghelp's
 * MiniDumpWriteDump, optionally including the exception being handled on the calling thread. Write
 * chooses between two extern overloads: one passes a null exception pointer, the other passes a
 * filled exception-information structure by reference.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RaceCoordinator
{
    /// <summary>
    /// Writes a dump of this process to an open file through dbghelp's MiniDumpWriteDump (Windows).
    /// </summary>
    public static class MiniDump
    {
        [Flags]
        public enum Option : uint
        {
            Normal = 0x00000000,
            WithFullMemory = 0x00000002
        }

        public enum ExceptionInfo
        {
            None,
            Present
        }

        /// <summary>
        /// Sequential layout with 4-byte packing gives the field order and alignment that the
        /// native exception-information structure uses.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct MiniDumpExceptionInformation
        {
            public uint ThreadId;
            public IntPtr ExceptionPointers;
            [MarshalAs(UnmanagedType.Bool)]
            public bool ClientPointers;
        }

        /// <summary>
        /// SetLastError lets a caller read Marshal.GetLastWin32Error after Write returns false.
        /// </summary>
        [DllImport("dbghelp.dll", EntryPoint = "MiniDumpWriteDump", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        private static extern bool MiniDumpWriteDump(IntPtr hProcess, uint processId, SafeHandle hFile, uint dumpType, ref MiniDumpExceptionInformation expParam, IntPtr userStreamParam, IntPtr callbackParam);

        /// <summary>
        /// This overload takes an IntPtr, so IntPtr.Zero can be passed when no exception
        /// information is wanted.
        /// </summary>
        [DllImport("dbghelp.dll", EntryPoint = "MiniDumpWriteDump", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        private static extern bool MiniDumpWriteDump(IntPtr hProcess, uint processId, SafeHandle hFile, uint dumpType, IntPtr expParam, IntPtr userStreamParam, IntPtr callbackParam);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        /// <summary>
        /// With ExceptionInfo.Present the exception being handled on this thread goes into the dump.
        /// </summary>
        public static bool Write(SafeHandle fileHandle, Option options, ExceptionInfo exceptionInfo)
        {
            Process process = Process.GetCurrentProcess();
            if (exceptionInfo == ExceptionInfo.None)
            {
                return MiniDumpWriteDump(process.Handle, (uint)process.Id, fileHandle, (uint)options, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            }
            MiniDumpExceptionInformation info;
            // The OS thread id from kernel32 is needed here, not a managed thread id.
            // ClientPointers set to false below marks the exception pointers as addresses in the
            // dumping process itself.
            info.ThreadId = GetCurrentThreadId();
            info.ExceptionPointers = Marshal.GetExceptionPointers();
            info.ClientPointers = false;
            return MiniDumpWriteDump(process.Handle, (uint)process.Id, fileHandle, (uint)options, ref info, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
