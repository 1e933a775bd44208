using System.Runtime.InteropServices;

namespace Braribex.Tellemex.Platform.Interop
{
    /// <summary>
    /// kernel32 GetVersionExW, which Diagnostics.System.PlatformManager reads the product type
    /// from. Off Windows the call throws (DllNotFoundException); that caller is gated on Windows.
    /// </summary>
    internal static partial class Windows
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct OsVersionInfoExW
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public short wServicePackMajor;
            public short wServicePackMinor;
            public short wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool GetVersionExW(ref OsVersionInfoExW osVersionInfo);
    }
}
