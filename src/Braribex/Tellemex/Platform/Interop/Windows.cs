using System;
using System.Runtime.InteropServices;

namespace Braribex.Tellemex.Platform.Interop
{
    /// <summary>kernel32 declarations (Windows only: off Windows each call throws DllNotFoundException).</summary>
    internal static partial class Windows
    {
        public const uint WaitObject0 = 0x00000000;

        [Flags]
        public enum SynchronizationObjectAccessRight : uint
        {
            Delete = 0x00010000,
            ReadControl = 0x00020000,
            WriteDac = 0x00040000,
            WriteOwner = 0x00080000,
            Synchronize = 0x00100000,
            EventModifyState = 0x0002,
            EventAllAccess = 0x1F0003
        }

        /// <summary>The buffer string is written in place by the call (it is pinned, not copied).</summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetVolumePathNamesForVolumeNameW(string lpszVolumeName, string lpszVolumePathNames,
            uint cchBufferLength, ref uint lpcchReturnLength);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        public static extern IntPtr OpenEventW(SynchronizationObjectAccessRight dwDesiredAccess,
            [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle, string lpName);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        public static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);
    }
}
