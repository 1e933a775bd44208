/*
 * Kills a process tree and starts programs under the desktop shell's access token instead of this
 * process's token. KillProcessAndChildren uses a WMI query to find the direct children of a
 * process, recurses into each one, and then kills the process itself. CreateProcessAsStandardUser
 * first enables SeIncreaseQuotaPrivilege on its own token. It then finds the process behind the
 * shell window, duplicates that process's token as a primary token, and launches the executable
 * with it through CreateProcessWithTokenW. The only shared state is the static logger.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Braribex.Identity.Common.Interop;

namespace Braribex.Identity.Common
{
    class ProcessHelper
    {
        private static readonly Braribex.Identity.Common.Log.Logger Log =
            Braribex.Identity.Common.Log.Logger.GetInstance(typeof(ProcessHelper));

        /// <summary>
        /// Flag values match the Windows token access-right bits and are OR-ed together to build
        /// the mask passed to DuplicateTokenEx. For example,
        /// ASSIGN_PRIMARY|DUPLICATE|QUERY|ADJUST_DEFAULT|ADJUST_SESSIONID gives 1+2+8+128+256 =
        /// 395.
        /// </summary>
        [Flags]
        internal enum TokenRights
        {
            TOKEN_ASSIGN_PRIMARY = 1,
            TOKEN_DUPLICATE = 2,
            TOKEN_IMPERSONATE = 4,
            TOKEN_QUERY = 8,
            TOKEN_QUERY_SOURCE = 16,
            TOKEN_ADJUST_PRIVILEGES = 32,
            TOKEN_ADJUST_GROUPS = 64,
            TOKEN_ADJUST_DEFAULT = 128,
            TOKEN_ADJUST_SESSIONID = 256,
        }

        public static void KillProcessAndChildren(int pid)
        {
            // The query matches only direct children by ParentProcessID, so grandchildren are
            // reached through the recursion below.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_Process Where ParentProcessID = " + pid);
            ManagementObjectCollection moc = searcher.Get();
            foreach (ManagementObject mo in moc)
            {
                // Each child is handled before this pid is killed, so descendants are terminated
                // deepest first and their parent is killed last.
                KillProcessAndChildren(Convert.ToInt32(mo["ProcessID"]));
            }
            // Process.GetProcessById throws when no process has the id, for example when it
            // already exited. The catch covers that as well as a failing Kill.
            try
            {
                Process proc = Process.GetProcessById(pid);
                proc.Kill();
            }
            catch (Exception)
            {
                // Process already exited.
            }
        }

        /// <summary>
        /// Desktop process can't be child process of admin process
        /// Starting a process as standard user 
        /// Reference: http://stackoverflow.com/questions/6190579/how-to-change-the-identity-under-a-higher-one.
        /// </summary>
        public static bool CreateProcessAsStandardUser(string exePath, string param)
        {
            var tp = new Braribex.Identity.Common.Interop.Windows.TokenPrivileges();
            IntPtr process_token = IntPtr.Zero;
            // Only TOKEN_ADJUST_PRIVILEGES is requested because this token is used for nothing but
            // the AdjustTokenPrivileges call.
            if (!Braribex.Identity.Common.Interop.Windows.OpenProcessToken(Braribex.Identity.Common.Interop.Windows.GetCurrentProcess(),
                (uint)Braribex.Identity.Common.Interop.Windows.DesiredAccess.TOKEN_ADJUST_PRIVILEGES,
                out process_token))
            {
                Log.Error("Failed to open process token");
                return false;
            }

            try
            {
                // The structure carries exactly one privilege entry, and the LUID is filled in by
                // the lookup that follows.
                tp.PrivilegeCount = 1;
                tp.Luid = new Braribex.Identity.Common.Interop.Windows.LUID();

                // A null system name looks up the privilege on the local system.
                if (!Braribex.Identity.Common.Interop.Windows.LookupPrivilegeValue(null, "SeIncreaseQuotaPrivilege", ref tp.Luid))
                {
                    Log.Error("Failed to lookup privilege value");
                    return false;
                }

                tp.Attributes = (uint)Braribex.Identity.Common.Interop.Windows.PrivilegeFlags.SE_PRIVILEGE_ENABLED;
                // Passing false keeps the other privileges unchanged. A zero buffer length and
                // null pointers mean the previous state is not returned.
                var ret = Braribex.Identity.Common.Interop.Windows.AdjustTokenPrivileges(process_token, false, ref tp, (uint)0, IntPtr.Zero, IntPtr.Zero);
                if (!ret)
                {
                    Log.Error("Failed to adjust token privilege");
                    return false;
                }
            }
            catch (Exception e)
            {
                // An exception here is logged and not rethrown, so execution continues on to the
                // shell lookup.
                Log.Error("Failed to adjust token privilege", e);
            }
            finally
            {
                // Runs on every path once the token was opened, including the early returns above.
                Braribex.Identity.Common.Interop.Windows.CloseHandle(process_token);
            }

            // Obtain the shell window.
            IntPtr hwnd = Braribex.Identity.Common.Interop.Windows.GetShellWindow();
            // A zero handle means no shell window was found, so there is no token to borrow.
            if (hwnd == IntPtr.Zero)
            {
                Log.Error("No shell windows is present");
                return false;
            }
            // Obtain the process id for the shell's process.
            int shell_pid;
            Braribex.Identity.Common.Interop.Windows.GetWindowThreadProcessId(hwnd, out shell_pid);
            // Zero is treated as failure to resolve the shell window's owning process.
            if (shell_pid == 0)
            {
                Log.Error("Unable to get PID of desktop shell");
                return false;
            }

            // Open the shell process with the PROCESS_QUERY_INFORMATION access right.
            IntPtr shell_process = IntPtr.Zero;
            // PROCESS_QUERY_INFORMATION is enough access to open the shell's token in the next
            // step.
            shell_process = Braribex.Identity.Common.Interop.Windows.OpenProcess(Braribex.Identity.Common.Interop.Windows.ProcessAccessTypes.PROCESS_QUERY_INFORMATION,
                          false, shell_pid);
            if (shell_process == IntPtr.Zero)
            {
                Log.Error("Unable to open shell process handle");
                return false;
            }
            // These start at zero so the finally block has defined values even when an earlier
            // step fails before they are set.
            IntPtr token_dup = IntPtr.Zero;
            IntPtr shell_token = IntPtr.Zero;
            Braribex.Identity.Common.Interop.Windows.ProcessInformation pi = new Braribex.Identity.Common.Interop.Windows.ProcessInformation();
            try
            {
                // Obtain a handle to the access token of the shell process.
                if (!Braribex.Identity.Common.Interop.Windows.OpenProcessToken(shell_process,
                        (uint)Braribex.Identity.Common.Interop.Windows.DesiredAccess.TOKEN_DUPLICATE,
                        out shell_token))
                {
                    Log.Error("Unable to open shell process token");
                    return false;
                }

                // Duplicate the shell token, so we can pass it to the CreateProcessWithTokenW API.
                ProcessHelper.TokenRights duplicate_token_access = ProcessHelper.TokenRights.TOKEN_ASSIGN_PRIMARY |
                                                    ProcessHelper.TokenRights.TOKEN_DUPLICATE |
                                                    ProcessHelper.TokenRights.TOKEN_QUERY |
                                                    ProcessHelper.TokenRights.TOKEN_ADJUST_DEFAULT |
                                                    ProcessHelper.TokenRights.TOKEN_ADJUST_SESSIONID;
                // CreateProcessWithTokenW needs a primary token, so the shell token is duplicated
                // as TokenPrimary with the rights built above.
                if (!Braribex.Identity.Common.Interop.Windows.DuplicateTokenEx(shell_token, (uint)duplicate_token_access,
                        IntPtr.Zero, Braribex.Identity.Common.Interop.Windows.SecurityImpersonationLevel.SecurityImpersonation,
                        Braribex.Identity.Common.Interop.Windows.TokenTypes.TokenPrimary,
                        out token_dup))
                {
                    Log.Error("Unable to duplicate shell process token");
                    return false;
                }

                // Create the new process with the shell's access token.
                Braribex.Identity.Common.Interop.Windows.StartupInfo si = new Braribex.Identity.Common.Interop.Windows.StartupInfo();
                // The cb field must hold the structure's size before the structure is passed to
                // the API.
                si.cb = Marshal.SizeOf(si);

                // The path is quoted so that spaces in it stay one argument. With param "-x" and
                // path C:\A B\a.exe, the command line becomes "C:\A B\a.exe" -x.
                string commandLine = "\"" + exePath + "\"";

                if (!Braribex.Identity.Common.Interop.Windows.CreateProcessWithTokenW(token_dup,
                        (Braribex.Identity.Common.Interop.Windows.LogonFlags)0, exePath, $"{commandLine} {param}",
                        (Braribex.Identity.Common.Interop.Windows.ProcessCreationFlags)0, IntPtr.Zero, null,
                        ref si, out pi))
                {
                    Log.Error("Unable to create process with token");
                    return false;
                }
            }
            catch (Exception e)
            {
                // The exception is logged and control falls through to the cleanup and the final
                // return.
                Log.Error("Unable to create process with token", e);
            }
            finally
            {
                Braribex.Identity.Common.Interop.Windows.CloseHandle(shell_process);
                Braribex.Identity.Common.Interop.Windows.CloseHandle(shell_token);
                Braribex.Identity.Common.Interop.Windows.CloseHandle(token_dup);
                // The child's process and thread handles are closed at once, so this method
                // neither waits for nor tracks the new process.
                if (pi.ProcessHandle != IntPtr.Zero)
                {
                    Braribex.Identity.Common.Interop.Windows.CloseHandle(pi.ProcessHandle);
                }

                if (pi.ThreadHandle != IntPtr.Zero)
                {
                    Braribex.Identity.Common.Interop.Windows.CloseHandle(pi.ThreadHandle);
                }
            }

            // Only a boolean reaches the caller; the new process id in pi is not exposed.
            return true;
        }
    }
}
