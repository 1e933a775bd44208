using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Braribex.Vita.Core.Runtime;

namespace Braribex.Vita.Core.Diagnostics
{
    public static class ProcessManager
    {
        /// <summary>
        /// The executable path of a running process, or null when it cannot be read.
        /// </summary>
        public static string GetProcessPathById(int pid)
        {
            try
            {
                if (Platform.IsWindows)
                {
                    var process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
                    if (process == IntPtr.Zero)
                    {
                        return null;
                    }
                    try
                    {
                        var buffer = new StringBuilder(1024);
                        var size = buffer.Capacity;
                        return QueryFullProcessImageName(process, 0, buffer, ref size) ? buffer.ToString() : null;
                    }
                    finally
                    {
                        CloseHandle(process);
                    }
                }
                using (var process = Process.GetProcessById(pid))
                {
                    return process.MainModule?.FileName;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private const int ProcessQueryLimitedInformation = 0x1000;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int desiredAccess, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder exeName, ref int size);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
