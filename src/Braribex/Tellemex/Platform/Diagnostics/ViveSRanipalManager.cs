/*
 * Finds an installed eye-tracking runtime on Windows and starts its executable. GetRuntimeList
 * hands off to the nested Windows class, which reads two registry values in turn to locate the
 * install directory. It then checks for sr_runtime.exe in that directory and builds at most one
 * ViveSRanipalInfo. The launch methods walk that list and start the first executable that exists,
 * elevated and with the argument "autoexit". All failures end in false or an empty list;
 * exceptions from the launch are logged, not thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using Braribex.Vita.Core.Diagnostics;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Runtime;
using Braribex.Vita.Core.Util;

namespace Braribex.Tellemex.Platform.Diagnostics
{
    internal class ViveSRanipalManager
    {
        /// <summary>
        /// Runtime discovery happens only on Windows. On any other platform, or when nothing is
        /// found, the caller gets an empty list, never null.
        /// </summary>
        public static List<ViveSRanipalInfo> GetRuntimeList()
        {
            List<ViveSRanipalInfo> result = null;

            if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                result = Windows.GetRuntimeListInPlatform();
            }

            // The null-coalescing covers the non-Windows branch, where result is never assigned.
            return result ?? new List<ViveSRanipalInfo>();
        }

        public static bool LaunchRuntime()
        {
            return LaunchRuntimeViaExecutable();
        }

        /// <summary>
        /// Tries each discovered runtime in list order and stops at the first successful start. An
        /// empty list gives false.
        /// </summary>
        public static bool LaunchRuntimeViaExecutable()
        {
            foreach (var runtime in GetRuntimeList())
            {
                if (LaunchRuntimeViaExecutable(runtime))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false without logging when the info, its LaunchPath, or the file on disk is
        /// missing. Only exceptions thrown inside the try are logged.
        /// </summary>
        public static bool LaunchRuntimeViaExecutable(ViveSRanipalInfo viveSRanipalInfo)
        {
            var launchPath = viveSRanipalInfo?.LaunchPath;
            if ((launchPath == null) || !launchPath.Exists)
            {
                return false;
            }

            Process process = null;
            try
            {
                string launchPathFullName = launchPath.FullName;
                Logger.GetInstance(typeof(ViveSRanipalManager)).Info("Try to launch ViveSRanipal via executable: \"" + launchPathFullName + "\"", nameof(LaunchRuntimeViaExecutable));

                // UseShellExecute must be true for the "runas" verb to request elevation. A
                // declined prompt or any other start failure throws and lands in the catch below.
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = launchPathFullName,
                    UseShellExecute = true,
                    Arguments = "autoexit",
                    Verb = "runas",
                };
                // GetDirectoryName can return null or empty for a root path. In that case the
                // working directory stays at its default rather than being set to an empty value.
                string workingDirectory = Path.GetDirectoryName(launchPathFullName);
                if (!string.IsNullOrWhiteSpace(workingDirectory))
                {
                    processStartInfo.WorkingDirectory = workingDirectory;
                }

                process = new Process { StartInfo = processStartInfo };
                // The result of Start is returned directly. The finally block still disposes the
                // Process object, which frees only the local handle and leaves the started process
                // running.
                return process.Start();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ViveSRanipalManager)).Error("Can not launch ViveSRanipal: " + e.Message, nameof(LaunchRuntimeViaExecutable));
            }
            finally
            {
                process?.Dispose();
            }

            return false;
        }

        /// <summary>
        /// Plain data holder filled by Windows.GetRuntimeListInPlatform. LaunchPath is the only
        /// property the launch code reads.
        /// </summary>
        public class ViveSRanipalInfo
        {
            public DirectoryInfo InstallPath { get; set; }

            public string InstallVersion { get; set; }

            public FileInfo LaunchPath { get; set; }
        }

        internal class Windows
        {
            /// <summary>
            /// Builds at most one entry. It needs both a resolved install directory and
            /// sr_runtime.exe inside it; otherwise the list comes back empty.
            /// </summary>
            internal static List<ViveSRanipalInfo> GetRuntimeListInPlatform()
            {
                var runtimeInfoList = new List<ViveSRanipalInfo>();

                var installPath = GetRuntimePath();
                if (installPath == null)
                {
                    return runtimeInfoList;
                }

                var launchPath = GetRuntimeExecutablePath(installPath);
                if (launchPath == null)
                {
                    return runtimeInfoList;
                }

                var runtimeInfo = new ViveSRanipalInfo
                {
                    InstallPath = installPath,
                    InstallVersion = FilePropertiesInfo.GetPropertiesInfo(launchPath).Version,
                    LaunchPath = launchPath,
                };

                runtimeInfoList.Add(runtimeInfo);

                return runtimeInfoList;
            }

            /// <summary>
            /// Accepts only an existing directory. It returns the sr_runtime.exe FileInfo only if
            /// that file exists, so callers can treat non-null as "present".
            /// </summary>
            private static FileInfo GetRuntimeExecutablePath(DirectoryInfo directoryInfo)
            {
                if ((directoryInfo == null) || !directoryInfo.Exists)
                {
                    return null;
                }

                var fileInfo = new FileInfo(Path.Combine(directoryInfo.FullName, "sr_runtime.exe"));
                return fileInfo.Exists ? fileInfo : null;
            }

            private static DirectoryInfo GetRuntimePath()
            {
                // ModuleFileName is tried first. The VIVE_INSTALL_PATH lookup runs only when the
                // first returns null.
                return GetRuntimePathByModuleFileName() ?? GetRuntimePathByViveInstallPath();
            }

            private static DirectoryInfo GetRuntimePathByModuleFileName()
            {
                var moduleFileName = Registry.GetStringValue(Registry.Hive.LocalMachine, @"SOFTWARE\VIVE\SRWorks\SRanipal", "ModuleFileName");
                if (string.IsNullOrWhiteSpace(moduleFileName))
                {
                    return null;
                }

                // The registry value names a file, and its parent directory is taken as the
                // install directory. A value pointing to a missing file ends this lookup.
                if (!File.Exists(moduleFileName))
                {
                    return null;
                }

                var fileInfo = new FileInfo(moduleFileName);
                try
                {
                    return fileInfo.Directory;
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(ViveSRanipalManager)).Error(e.Message, nameof(GetRuntimePathByModuleFileName));
                }

                return null;
            }

            private static DirectoryInfo GetRuntimePathByViveInstallPath()
            {
                var viveInstallPath = Registry.GetStringValue(Registry.Hive.LocalMachine, @"SOFTWARE\VIVE\SRWorks\SRanipal", "VIVE_INSTALL_PATH");
                if (string.IsNullOrWhiteSpace(viveInstallPath))
                {
                    return null;
                }

                // Surrounding quotes are removed only when the value both starts and ends with
                // one. For example, "C:\Dir" in quotes becomes C:\Dir before "SRanipal" is
                // appended.
                if (viveInstallPath.StartsWith("\"") && viveInstallPath.EndsWith("\""))
                {
                    viveInstallPath = viveInstallPath.Substring(1, viveInstallPath.Length - 2);
                }

                try
                {
                    // The install path value points to a parent folder; the runtime is expected in
                    // its "SRanipal" subfolder. Path.Combine can throw on invalid path characters,
                    // which the catch logs.
                    var directoryInfo = new DirectoryInfo(Path.Combine(viveInstallPath, "SRanipal"));
                    if (directoryInfo.Exists)
                    {
                        return directoryInfo;
                    }
                }
                catch (Exception)
                {
                    Logger.GetInstance(typeof(Windows)).Error("Can not get runtime path. original path string: " + viveInstallPath, nameof(GetRuntimePathByViveInstallPath));
                }

                return null;
            }
        }
    }
}
