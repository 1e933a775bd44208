using System;
using System.Runtime.InteropServices;

namespace Braribex.Identity.Common.Interop
{
    /// <summary>
    /// Win32 declarations used to flush the DNS cache and to start a process as the desktop user.
    /// Off Windows each call throws (DllNotFoundException), which the callers catch.
    /// </summary>
    public static class Windows
    {
        [Flags]
        public enum DesiredAccess : uint
        {
            TOKEN_DUPLICATE = 0x0002,
            TOKEN_ADJUST_PRIVILEGES = 0x0020,
        }

        [Flags]
        public enum PrivilegeFlags : uint
        {
            SE_PRIVILEGE_ENABLED = 0x00000002,
        }

        [Flags]
        public enum ProcessAccessTypes : uint
        {
            PROCESS_QUERY_INFORMATION = 0x0400,
        }

        public enum SecurityImpersonationLevel
        {
            SecurityImpersonation = 2,
        }

        public enum TokenTypes
        {
            TokenPrimary = 1,
        }

        [Flags]
        public enum LogonFlags : uint
        {
        }

        [Flags]
        public enum ProcessCreationFlags : uint
        {
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct TokenPrivileges
        {
            public uint PrivilegeCount;
            public LUID Luid;
            public uint Attributes;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct StartupInfo
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ProcessInformation
        {
            public IntPtr ProcessHandle;
            public IntPtr ThreadHandle;
            public int ProcessId;
            public int ThreadId;
        }

        [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
        public static extern bool DnsFlushResolverCache();

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool LookupPrivilegeValue(string systemName, string name, ref LUID luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TokenPrivileges newState, uint bufferLength, IntPtr previousState, IntPtr returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        [DllImport("user32.dll")]
        public static extern IntPtr GetShellWindow();

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(ProcessAccessTypes desiredAccess, bool inheritHandle, int processId);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes, SecurityImpersonationLevel impersonationLevel, TokenTypes tokenType, out IntPtr newToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CreateProcessWithTokenW(IntPtr token, LogonFlags logonFlags, string applicationName, string commandLine, ProcessCreationFlags creationFlags, IntPtr environment, string currentDirectory, [In] ref StartupInfo startupInfo, out ProcessInformation processInformation);
    }
}
