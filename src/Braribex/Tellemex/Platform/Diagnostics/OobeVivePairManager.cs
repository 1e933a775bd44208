/*
 * Finds, launches, checks and stops a separate pairing executable on Windows, located through two
 * values under the VivePair registry key. GetRuntimeListInPlatform yields at most one
 * OobeVivePairInfo, and only when both the AppPath directory and the LaunchPath file exist. Every
 * other public method walks that list, re-reading the registry on each call. Off Windows the list
 * is empty, so launching and the running check return false while KillRuntime returns true.
 */
namespace Braribex.Tellemex.Platform.Diagnostics
{
    using global::System.Collections.Generic;
    using global::System.IO;
    using Braribex.Vita.Core.Diagnostics;
    using Braribex.Vita.Core.Log;
    using Braribex.Vita.Core.Runtime;
    using Braribex.Vita.Core.Util;

    internal class OobeVivePairManager
    {
        public static List<OobeVivePairInfo> GetRuntimeList()
        {
            List<OobeVivePairInfo> fetchedOobeVivePairInfoList = null;
            if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                fetchedOobeVivePairInfoList = Windows.GetRuntimeListInPlatform();
            }

            return fetchedOobeVivePairInfoList ?? new List<OobeVivePairInfo>();
        }

        /// <summary>
        /// True if any process has the launch file's name without .exe. Unlike the updater check,
        /// no path is compared, so any process with that name counts.
        /// </summary>
        public static bool IsRuntimeRunning()
        {
            foreach (var oobeVivePairInfo in GetRuntimeList())
            {
                if (IsRuntimeRunning(oobeVivePairInfo))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsRuntimeRunning(OobeVivePairInfo oobeVivePairInfo)
        {
            return Braribex.Vita.Core.Runtime.Platform.IsWindows && Windows.IsRuntimeRunningInPlatform(oobeVivePairInfo);
        }

        /// <summary>
        /// Tries every entry and returns false if any kill failed; an empty list, as off Windows or
        /// with no install, gives true.
        /// </summary>
        public static bool KillRuntime()
        {
            var isAllKilled = true;

            foreach (var oobeVivePairInfo in GetRuntimeList())
            {
                if (!KillRuntime(oobeVivePairInfo))
                {
                    isAllKilled = false;
                }
            }

            return isAllKilled;
        }

        private static bool KillRuntime(OobeVivePairInfo oobeVivePairInfo)
        {
            return Braribex.Vita.Core.Runtime.Platform.IsWindows && Windows.KillRuntimeInPlatform(oobeVivePairInfo);
        }

        public static bool LaunchRuntime()
        {
            return LaunchRuntimeViaExecutable();
        }

        /// <summary>
        /// Stops at the first start that succeeds and returns false when no runtime is registered.
        /// </summary>
        public static bool LaunchRuntimeViaExecutable()
        {
            foreach (var oobeVivePairInfo in GetRuntimeList())
            {
                if (LaunchRuntimeViaExecutable(oobeVivePairInfo))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the result of Process.Start, or false when the launch file is missing or
        /// starting throws. Disposing the Process in finally releases only this handle; the started
        /// program keeps running.
        /// </summary>
        public static bool LaunchRuntimeViaExecutable(OobeVivePairInfo oobeVivePairInfo)
        {
            var executableFileInfo = oobeVivePairInfo?.LaunchPath;
            if (executableFileInfo == null || !executableFileInfo.Exists)
            {
                return false;
            }

            global::System.Diagnostics.Process process = null;
            try
            {
                var executablePath = executableFileInfo.FullName;

                Logger.GetInstance(typeof(OobeVivePairManager)).Info("Try to launch VivePair via executable: \"" + executablePath + "\"", "LaunchRuntimeViaExecutable");

                process = new global::System.Diagnostics.Process
                {
                    StartInfo =
                    {
                        FileName = executablePath,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };

                return process.Start();
            }
            catch (global::System.Exception e)
            {
                Logger.GetInstance(typeof(OobeVivePairManager)).Error("Can not launch VivePair: " + e.Message, "LaunchRuntimeViaExecutable");
            }
            finally
            {
                process?.Dispose();
            }

            return false;
        }

        public class OobeVivePairInfo
        {
            public DirectoryInfo InstallPath { get; set; }

            public string InstallVersion { get; set; }

            public FileInfo LaunchPath { get; set; }
        }

        internal class Windows
        {
            /// <summary>
            /// Reads LaunchPath as stored, with no quote stripping unlike AppPath, and requires
            /// that file to exist.
            /// </summary>
            private static FileInfo GetRuntimeExecutablePath()
            {
                var launchPath = Registry.GetStringValue(Registry.Hive.LocalMachine, @"SOFTWARE\BraribexVive\VivePair", "LaunchPath");
                if (string.IsNullOrWhiteSpace(launchPath))
                {
                    return null;
                }

                if (!File.Exists(launchPath))
                {
                    return null;
                }

                var fetchedRuntimeExecutableFile = new FileInfo(launchPath);

                return fetchedRuntimeExecutableFile;
            }

            internal static List<OobeVivePairInfo> GetRuntimeListInPlatform()
            {
                var fetchedRuntimeList = new List<OobeVivePairInfo>();

                // AppPath only gates the result; the version and the launch path both come from
                // the LaunchPath file.
                var runtimePath = GetRuntimePath();
                if (runtimePath == null)
                {
                    return fetchedRuntimeList;
                }

                var runtimeExecutableFile = GetRuntimeExecutablePath();
                if (runtimeExecutableFile == null)
                {
                    return fetchedRuntimeList;
                }

                var oobeVivePairInfo = new OobeVivePairInfo
                {
                    InstallPath = runtimePath,
                    InstallVersion = FilePropertiesInfo.GetPropertiesInfo(runtimeExecutableFile).Version,
                    LaunchPath = runtimeExecutableFile
                };

                fetchedRuntimeList.Add(oobeVivePairInfo);

                return fetchedRuntimeList;
            }

            private static DirectoryInfo GetRuntimePath()
            {
                var appPath = Registry.GetStringValue(Registry.Hive.LocalMachine, @"SOFTWARE\BraribexVive\VivePair", "AppPath");
                if (string.IsNullOrWhiteSpace(appPath))
                {
                    return null;
                }

                // AppPath value contains " symbol at the start and end
                if (appPath.StartsWith("\"") && appPath.EndsWith("\""))
                {
                    // For example, a stored value "dir" with both quotes becomes dir.
                    appPath = appPath.Substring(1, appPath.Length - 2);
                }

                try
                {
                    var fetchedRuntimePath = new DirectoryInfo(appPath);
                    if (fetchedRuntimePath.Exists)
                    {
                        return fetchedRuntimePath;
                    }
                }
                catch (global::System.Exception)
                {
                    Logger.GetInstance(typeof(Windows)).Error("Can not get runtime path. original path string: " + appPath, "GetRuntimePath");
                }

                return null;
            }
            
            internal static bool IsRuntimeRunningInPlatform(OobeVivePairInfo oobeVivePairInfo)
            {
                var oobeVivePairProcessName = oobeVivePairInfo?.LaunchPath.Name;
                if (string.IsNullOrWhiteSpace(oobeVivePairProcessName))
                {
                    return false;
                }

                if (oobeVivePairProcessName.EndsWith(".exe"))
                {
                    oobeVivePairProcessName = oobeVivePairProcessName.Substring(0, oobeVivePairProcessName.Length - ".exe".Length);
                }

                var oobeVivePairProcessList = global::System.Diagnostics.Process.GetProcessesByName(oobeVivePairProcessName);
                if (oobeVivePairProcessList.Length == 0)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// A missing name counts as success, since there is nothing to kill.
            /// </summary>
            internal static bool KillRuntimeInPlatform(OobeVivePairInfo oobeVivePairInfo)
            {
                var oobeVivePairProcessName = oobeVivePairInfo?.LaunchPath.Name;
                if (string.IsNullOrWhiteSpace(oobeVivePairProcessName))
                {
                    return true;
                }

                if (oobeVivePairProcessName.EndsWith(".exe"))
                {
                    oobeVivePairProcessName = oobeVivePairProcessName.Substring(0, oobeVivePairProcessName.Length - ".exe".Length);
                }

                var isAllKilled = true;
                var oobeVivePairProcessList = global::System.Diagnostics.Process.GetProcessesByName(oobeVivePairProcessName);
                foreach (var oobeVivePairProcess in oobeVivePairProcessList)
                {
                    try
                    {
                        // Asks the main window to close, then kills at once. WaitForExit returns
                        // after at most 5000 ms and its result is not checked, so only an
                        // exception marks the kill as failed.
                        oobeVivePairProcess.CloseMainWindow();
                        oobeVivePairProcess.Kill();
                        oobeVivePairProcess.WaitForExit(5000);
                    }
                    catch (global::System.Exception e)
                    {
                        // A failure on one process does not stop the loop over the rest, and each
                        // process is still disposed.
                        isAllKilled = false;
                        Logger.GetInstance(typeof(Windows)).Error("Can not kill TellemexVR process: " + e.Message, "KillRuntimeInPlatform");
                    }
                    finally
                    {
                        oobeVivePairProcess.Dispose();
                    }
                }

                return isAllKilled;
            }
        }
    }
}
