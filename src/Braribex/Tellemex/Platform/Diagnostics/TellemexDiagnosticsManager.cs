/*
 * Finds a diagnostics tool's install directory from one of two registry keys on Windows and starts
 * its executable with elevation. GetRuntimeList yields at most one TellemexDiagnosticsInfo, and an
 * empty list off Windows. Windows.GetRuntimePath picks the directory. GetRuntimeExecutablePath
 * then picks the first existing candidate executable in it, and that file's properties supply the
 * version. LaunchRuntime and LaunchRuntimeViaExecutable try the entries in order and stop at the
 * first one that starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Braribex.Vita.Core.Diagnostics;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Runtime;
using Braribex.Vita.Core.Util;

namespace Braribex.Tellemex.Platform.Diagnostics
{
    internal class TellemexDiagnosticsManager
    {
        public static List<TellemexDiagnosticsInfo> GetRuntimeList()
        {
            List<TellemexDiagnosticsInfo> result = null;
            if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                result = Windows.GetRuntimeListInPlatform();
            }
            // The coalesce guarantees a non-null list on every platform.
            return result ?? new List<TellemexDiagnosticsInfo>();
        }

        /// <summary>
        /// Launching through the executable is the only launch path here.
        /// </summary>
        public static bool LaunchRuntime()
        {
            return LaunchRuntimeViaExecutable();
        }

        public static bool LaunchRuntimeViaExecutable()
        {
            List<TellemexDiagnosticsInfo> runtimeList = GetRuntimeList();
            // The first successful start ends the loop. An empty list gives false.
            foreach (TellemexDiagnosticsInfo tellemexDiagnosticsInfo in runtimeList)
            {
                if (LaunchRuntimeViaExecutable(tellemexDiagnosticsInfo))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Starts the tool elevated through the shell, with "TellemexDesktop" as its argument. A
        /// missing executable returns false without attempting a start.
        /// </summary>
        public static bool LaunchRuntimeViaExecutable(TellemexDiagnosticsInfo tellemexDiagnosticsInfo)
        {
            FileInfo obveRioPath = tellemexDiagnosticsInfo?.LaunchPath;
            if (obveRioPath == null || !obveRioPath.Exists)
            {
                return false;
            }
            Process process = null;
            try
            {
                // The full path is used both for the log message and as the file to start.
                string filename = obveRioPath.FullName;
                Logger.GetInstance(typeof(TellemexDiagnosticsManager)).Info("Try to launch TellemexDiagnostics via executable: \"" + filename + "\"", "LaunchRuntimeViaExecutable");
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = filename,
                    UseShellExecute = true,
                    Arguments = "TellemexDesktop",
                    Verb = "runas"
                };
                // The working directory is set to the executable's own folder. When the folder
                // cannot be determined, the ProcessStartInfo default is kept.
                string dirname = Path.GetDirectoryName(filename);
                if (!string.IsNullOrWhiteSpace(dirname))
                {
                    startInfo.WorkingDirectory = dirname;
                }
                process = new Process
                {
                    StartInfo = startInfo
                };
                // With UseShellExecute and the runas verb the shell shows an elevation prompt. If
                // that prompt is declined, Start throws, and the exception is logged and the
                // method returns false.
                return process.Start();
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(TellemexDiagnosticsManager)).Error("Can not launch TellemexDiagnostics: " + ex.Message, "LaunchRuntimeViaExecutable");
            }
            finally
            {
                // Disposing releases only the handle; the started tool keeps running.
                if (process != null)
                {
                    process.Dispose();
                }
            }
            return false;
        }

        public class TellemexDiagnosticsInfo
        {
            public DirectoryInfo InstallPath { get; set; }

            public string InstallVersion { get; set; }

            public FileInfo LaunchPath { get; set; }
        }

        internal class Windows
        {
            /// <summary>
            /// Probes the executable names in a fixed order: ViveDiag.exe, then
            /// ObveRio.exe, then TellemexDiagnostics.exe. The first name that exists
            /// wins.
            /// </summary>
            private static FileInfo GetRuntimeExecutablePath(DirectoryInfo directoryInfo)
            {
                // A missing directory gives null before any file probing.
                if (directoryInfo == null || !directoryInfo.Exists)
                {
                    return null;
                }
                FileInfo viveDiagExe = new FileInfo(Path.Combine(directoryInfo.FullName, "ViveDiag.exe"));
                if (!viveDiagExe.Exists)
                {
                    viveDiagExe = new FileInfo(Path.Combine(directoryInfo.FullName, "ObveRio.exe"));
                }
                if (!viveDiagExe.Exists)
                {
                    viveDiagExe = new FileInfo(Path.Combine(directoryInfo.FullName, "TellemexDiagnostics.exe"));
                }
                // If none of the three candidate files exists, the method returns null and
                // GetRuntimeListInPlatform returns an empty list.
                if (!viveDiagExe.Exists)
                {
                    return null;
                }
                return viveDiagExe;
            }

            internal static List<TellemexDiagnosticsInfo> GetRuntimeListInPlatform()
            {
                List<TellemexDiagnosticsInfo> list = new List<TellemexDiagnosticsInfo>();
                DirectoryInfo runtimePath = GetRuntimePath();
                if (runtimePath == null)
                {
                    return list;
                }
                // A directory without any of the candidate executables gives an empty list.
                FileInfo runtimeExecutablePath = GetRuntimeExecutablePath(runtimePath);
                if (runtimeExecutablePath == null)
                {
                    return list;
                }
                TellemexDiagnosticsInfo tellemexDiagnosticsInfo = new TellemexDiagnosticsInfo
                {
                    InstallPath = runtimePath,
                    InstallVersion = FilePropertiesInfo.GetPropertiesInfo(runtimeExecutablePath).Version,
                    LaunchPath = runtimeExecutablePath
                };
                list.Add(tellemexDiagnosticsInfo);
                return list;
            }

            private static DirectoryInfo GetRuntimePath()
            {
                // The Vive\Diagnosis key is read first. Tellemex\Diagnosis is used only when the
                // first value is blank or missing.
                string installDir = Registry.GetStringValue(Registry.Hive.LocalMachine, "SOFTWARE\\BRARIBEX\\Vive\\Diagnosis", "InstallDir");
                if (string.IsNullOrWhiteSpace(installDir))
                {
                    installDir = Registry.GetStringValue(Registry.Hive.LocalMachine, "SOFTWARE\\BRARIBEX\\Tellemex\\Diagnosis", "InstallDir");
                }
                // If both registry values are blank or missing, there is no install to report.
                if (string.IsNullOrWhiteSpace(installDir))
                {
                    return null;
                }
                // Strips one pair of surrounding double quotes, so a value stored as "C:\X" with
                // its quotes becomes C:\X.
                if (installDir.StartsWith("\"") && installDir.EndsWith("\""))
                {
                    installDir = installDir.Substring(1, installDir.Length - 2);
                }
                // An invalid path that makes DirectoryInfo throw is logged and treated as missing.
                try
                {
                    DirectoryInfo directory = new DirectoryInfo(installDir);
                    if (directory.Exists)
                    {
                        return directory;
                    }
                }
                catch (Exception)
                {
                    Logger.GetInstance(typeof(Windows)).Error("Can not get runtime path. original path string: " + installDir, "GetRuntimePath");
                }
                return null;
            }
        }
    }
}
