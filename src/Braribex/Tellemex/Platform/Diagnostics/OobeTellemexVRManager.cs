/*
 * Locates an installed VR runtime through machine-wide registry values, and uses the result to
 * check whether it is running, stop it, or start its executable. It also sends preview requests
 * for an app id over a local named pipe. The public static methods return false or an empty list
 * off Windows and otherwise delegate to the nested Windows class. Every per-runtime operation
 * iterates GetRuntimeList, which the Windows side fills with at most one entry, and only when both
 * the install directory and the launch executable exist. Preview requests are retried with a
 * one-second pause, using a configured retry count bounded by a built-in default.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Runtime;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Diagnostics
{
    internal class OobeTellemexVRManager
    {
        /// <summary>
        /// Describes one detected installation; the Windows lookup fills all three properties, with
        /// InstallVersion set to an empty string when no version value is present.
        /// </summary>
        public class OobeTellemexVRInfo
        {
            public DirectoryInfo InstallPath { get; set; }

            public string InstallVersion { get; set; }

            public FileInfo LaunchPath { get; set; }
        }

        /// <summary>
        /// Asynchronous counterpart of StartPreview; the &amp;&amp; short-circuits, so off Windows
        /// it completes with false without touching the pipe.
        /// </summary>
        public static async Task<bool> StartPreviewAsync(string appId)
        {
            return Braribex.Vita.Core.Runtime.Platform.IsWindows && await Windows.StartPreviewInPlatformAsync(appId).ConfigureAwait(false);
        }

        public static List<OobeTellemexVRInfo> GetRuntimeList()
        {
            List<OobeTellemexVRInfo> list = null;
            if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                list = Windows.GetRuntimeListInPlatform();
            }
            // A null list from the platform layer is replaced with an empty one, so callers can
            // always enumerate the result without a null check.
            return list ?? new List<OobeTellemexVRInfo>();
        }

        /// <summary>
        /// True as soon as any detected runtime has a live process; false when none is detected.
        /// </summary>
        public static bool IsRuntimeRunning()
        {
            foreach (var oobeTellemexVRInfo in GetRuntimeList())
            {
                if (IsRuntimeRunning(oobeTellemexVRInfo))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsRuntimeRunning(OobeTellemexVRInfo oobeTellemexVRInfo)
        {
            return Braribex.Vita.Core.Runtime.Platform.IsWindows && Windows.IsRuntimeRunningInPlatform(oobeTellemexVRInfo);
        }

        /// <summary>
        /// Tries to stop every detected runtime rather than stopping at the first failure, and
        /// reports false if any of them failed; with no runtime detected it reports true.
        /// </summary>
        public static bool KillRuntime()
        {
            bool result = true;
            foreach (var oobeTellemexVRInfo in GetRuntimeList())
            {
                if (!KillRuntime(oobeTellemexVRInfo))
                {
                    result = false;
                }
            }
            return result;
        }

        private static bool KillRuntime(OobeTellemexVRInfo oobeTellemexVRInfo)
        {
            return Braribex.Vita.Core.Runtime.Platform.IsWindows && Windows.KillRuntimeInPlatform(oobeTellemexVRInfo);
        }

        public static bool LaunchRuntime()
        {
            return LaunchRuntimeViaExecutable();
        }

        /// <summary>
        /// Starts the first detected runtime whose executable launches successfully; false if none
        /// is detected or none starts.
        /// </summary>
        public static bool LaunchRuntimeViaExecutable()
        {
            foreach (var oobeTellemexVRInfo in GetRuntimeList())
            {
                if (LaunchRuntimeViaExecutable(oobeTellemexVRInfo))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool LaunchRuntimeViaExecutable(OobeTellemexVRInfo oobeTellemexVRInfo)
        {
            if (oobeTellemexVRInfo == null)
            {
                return false;
            }
            FileInfo fileInfo = oobeTellemexVRInfo.LaunchPath;
            // Checked again because this public overload accepts any info object, and the file may
            // have gone away since detection.
            if (fileInfo == null || !fileInfo.Exists)
            {
                return false;
            }
            Process process = null;
            try
            {
                var launchPath = fileInfo.FullName;
                Logger.GetInstance(typeof(OobeTellemexVRManager)).Info("Try to launch TellemexVR via executable: \"" + launchPath + "\"", "LaunchRuntimeViaExecutable");
                // Starts the executable directly without the shell and without a console window;
                // ErrorDialog false keeps a failed start from showing a dialog.
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = launchPath,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    ErrorDialog = false
                };
                // Working directory is set to the executable's own folder so relative paths
                // resolve against its install; when the path yields no parent, the default working
                // directory is kept.
                var parentPath = Path.GetDirectoryName(launchPath);
                if (!string.IsNullOrWhiteSpace(parentPath))
                {
                    processStartInfo.WorkingDirectory = parentPath;
                }
                process = new Process
                {
                    StartInfo = processStartInfo
                };
                // Returns Process.Start's result; disposing the Process object in finally only
                // releases the handle and does not stop the started runtime.
                return process.Start();
            }
            catch (Exception ex)
            {
                // Any start failure is logged and turned into a false result rather than thrown.
                Logger.GetInstance(typeof(OobeTellemexVRManager)).Error("Can not launch TellemexVR: " + ex.Message, "LaunchRuntimeViaExecutable");
            }
            finally
            {
                if (process != null)
                {
                    process.Dispose();
                }
            }
            return false;
        }

        public static bool StartPreview(string appId)
        {
            return Braribex.Vita.Core.Runtime.Platform.IsWindows && Windows.StartPreviewInPlatform(appId);
        }

        internal class Windows
        {
            /// <summary>
            /// Name of the pipe on the local machine that preview requests are written to.
            /// </summary>
            private const string PipeName = "PipeTellemexVR";

            /// <summary>
            /// Five-second limit used both for connecting to the pipe and for waiting on each
            /// killed process to exit.
            /// </summary>
            private const int PipeTimeoutInMilli = 5000;

            /// <summary>
            /// Sends one preview request: connects to the local pipe, writes the app id as UTF-8
            /// bytes with no length prefix or terminator, and treats a completed write as success
            /// without reading any reply. Connect blocks up to the timeout even on this async path;
            /// a timeout or IO failure is logged and yields false.
            /// </summary>
            private static async Task<bool> RequestPreviewViaIpcAsync(string appId)
            {
                if (string.IsNullOrWhiteSpace(appId))
                {
                    return false;
                }
                try
                {
                    Logger.GetInstance(typeof(Windows)).Info("Try to request VR preview in async: \"" + appId + "\"", "RequestPreviewViaIpcAsync");
                    using (NamedPipeClientStream clientStream = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                    {
                        clientStream.Connect(PipeTimeoutInMilli);
                        byte[] bytes = Encoding.UTF8.GetBytes(appId);
                        await clientStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(Windows)).Error("Can not request VR preview in async: " + ex.Message, "RequestPreviewViaIpcAsync");
                }
                return false;
            }

            /// <summary>
            /// Makes one initial attempt plus up to the configured number of retries, waiting one
            /// second after each failed attempt, including the last. Example: a retry count of 2
            /// runs the counter through 0, 1 and 2, so at most three requests and three seconds of
            /// delay before returning false.
            /// </summary>
            internal static async Task<bool> StartPreviewInPlatformAsync(string appId)
            {
                int requestRetryTimes = GetRequestRetryTimes();
                uint intervalTimes = 0U;
                while (intervalTimes <= requestRetryTimes)
                {
                    if (await RequestPreviewViaIpcAsync(appId).ConfigureAwait(false))
                    {
                        return true;
                    }
                    await Task.Delay(1000).ConfigureAwait(false);
                    intervalTimes += 1U;
                }
                return false;
            }

            /// <summary>
            /// Reads the configured retry count, falling back to the built-in default when unset,
            /// and replaces values below zero or above ten times the default. Example: with a
            /// default of 3, a configured 25 is kept, while 31 or -1 becomes 3.
            /// </summary>
            private static int GetRequestRetryTimes()
            {
                int internalTellemexVRRequestRetryCount = FeatureFactory.Internal.TellemexVRRequestRetryCount;
                int requestRetryTimes = Braribex.Vita.Core.Config.Config.GetInstance().GetInt("BraribexTellemexPlatformDiagnosticsTellemexVRRequestRetryCount", internalTellemexVRRequestRetryCount);
                if (requestRetryTimes < 0 || requestRetryTimes > internalTellemexVRRequestRetryCount * 10)
                {
                    requestRetryTimes = internalTellemexVRRequestRetryCount;
                }
                return requestRetryTimes;
            }

            /// <summary>
            /// Returns the launch executable from the registry, or null when the value is blank or
            /// no file exists at that path; unlike the install path, surrounding quotes are not
            /// stripped here.
            /// </summary>
            private static FileInfo GetRuntimeExecutablePath()
            {
                string propertyValue = Registry.GetStringValue(Registry.Hive.LocalMachine, "SOFTWARE\\BraribexVive\\TellemexVR", "LaunchPath");
                if (string.IsNullOrWhiteSpace(propertyValue))
                {
                    return null;
                }
                if (!File.Exists(propertyValue))
                {
                    return null;
                }
                return new FileInfo(propertyValue);
            }

            /// <summary>
            /// Yields either an empty list or exactly one entry, built only when both the install
            /// directory and the executable exist; a missing version does not exclude the entry.
            /// </summary>
            internal static List<OobeTellemexVRInfo> GetRuntimeListInPlatform()
            {
                var list = new List<OobeTellemexVRInfo>();
                DirectoryInfo runtimePath = GetRuntimePath();
                if (runtimePath == null)
                {
                    return list;
                }
                FileInfo runtimeExecutablePath = GetRuntimeExecutablePath();
                if (runtimeExecutablePath == null)
                {
                    return list;
                }
                var item = new OobeTellemexVRInfo
                {
                    InstallPath = runtimePath,
                    InstallVersion = GetRuntimeVersion(),
                    LaunchPath = runtimeExecutablePath
                };
                list.Add(item);
                return list;
            }

            private static DirectoryInfo GetRuntimePath()
            {
                string propertyValue = Registry.GetStringValue(Registry.Hive.LocalMachine, "SOFTWARE\\BraribexVive\\TellemexVR", "AppPath");
                if (string.IsNullOrWhiteSpace(propertyValue))
                {
                    return null;
                }
                // Removes one pair of enclosing double quotes, so a stored value like "D:\VR" in
                // quotes becomes D:\VR before the directory is checked.
                if (propertyValue.StartsWith("\"") && propertyValue.EndsWith("\""))
                {
                    propertyValue = propertyValue.Substring(1, propertyValue.Length - 2);
                }
                // An invalid path string makes DirectoryInfo throw; that is logged with the raw
                // value and treated as not installed.
                try
                {
                    var directoryInfo = new DirectoryInfo(propertyValue);
                    if (directoryInfo.Exists)
                    {
                        return directoryInfo;
                    }
                }
                catch (Exception)
                {
                    Logger.GetInstance(typeof(Windows)).Error("Can not get runtime path. original path string: " + propertyValue, "GetRuntimePath");
                }
                return null;
            }

            /// <summary>
            /// Blank or absent values become an empty string, so InstallVersion is never null for a
            /// detected entry.
            /// </summary>
            private static string GetRuntimeVersion()
            {
                string propertyValue = Registry.GetStringValue(Registry.Hive.LocalMachine, "SOFTWARE\\BraribexVive\\TellemexVR", "Version");
                if (string.IsNullOrWhiteSpace(propertyValue))
                {
                    return "";
                }
                return propertyValue;
            }

            /// <summary>
            /// Matches processes by the executable's file name only, not by full path, so any
            /// process with the same name counts as running.
            /// </summary>
            internal static bool IsRuntimeRunningInPlatform(OobeTellemexVRInfo oobeTellemexVRInfo)
            {
                string fileName = oobeTellemexVRInfo?.LaunchPath.Name;
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    return false;
                }
                // GetProcessesByName expects a name without extension, so Runtime.exe is searched
                // as Runtime; the suffix check is case-sensitive.
                if (fileName.EndsWith(".exe"))
                {
                    fileName = fileName.Substring(0, fileName.Length - ".exe".Length);
                }
                return Process.GetProcessesByName(fileName).Length != 0;
            }

            /// <summary>
            /// With no executable name there is nothing to look for, so this reports success, the
            /// opposite default from the running check.
            /// </summary>
            internal static bool KillRuntimeInPlatform(OobeTellemexVRInfo oobeTellemexVRInfo)
            {
                string fileName = oobeTellemexVRInfo?.LaunchPath.Name;
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    return true;
                }
                if (fileName.EndsWith(".exe"))
                {
                    fileName = fileName.Substring(0, fileName.Length - ".exe".Length);
                }
                var isAllKilled = true;
                Process[] processesByName = Process.GetProcessesByName(fileName);
                foreach (var process in processesByName)
                {
                    try
                    {
                        // Asks the main window to close, kills at once without waiting for that
                        // close, then waits up to five seconds for exit; a failure on one process
                        // is logged and the loop continues with the rest.
                        process.CloseMainWindow();
                        process.Kill();
                        process.WaitForExit(PipeTimeoutInMilli);
                    }
                    catch (Exception ex)
                    {
                        isAllKilled = false;
                        Logger.GetInstance(typeof(Windows)).Error("Can not kill TellemexVR process: " + ex.Message, "KillRuntimeInPlatform");
                    }
                    finally
                    {
                        // Each Process from GetProcessesByName is disposed whether or not the kill
                        // succeeded.
                        process.Dispose();
                    }
                }
                return isAllKilled;
            }

            /// <summary>
            /// Blocking twin of RequestPreviewViaIpcAsync, with the same pipe, payload and success
            /// rule.
            /// </summary>
            private static bool RequestPreviewViaIpc(string appId)
            {
                if (string.IsNullOrWhiteSpace(appId))
                {
                    return false;
                }
                NamedPipeClientStream namedPipeClientStream = null;
                try
                {
                    Logger.GetInstance(typeof(Windows)).Info("Try to request VR preview: \"" + appId + "\"", "RequestPreviewViaIpc");
                    using (namedPipeClientStream = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                    {
                        namedPipeClientStream.Connect(PipeTimeoutInMilli);
                        byte[] bytes = Encoding.UTF8.GetBytes(appId);
                        namedPipeClientStream.Write(bytes, 0, bytes.Length);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(Windows)).Error("Can not request VR preview: " + ex.Message, "RequestPreviewViaIpc");
                }
                return false;
            }

            /// <summary>
            /// Same attempt count as the async path, but sleeps the calling thread between
            /// attempts, so each failed attempt can block the caller for about six seconds: the
            /// connect timeout plus the one-second sleep.
            /// </summary>
            internal static bool StartPreviewInPlatform(string appId)
            {
                int requestRetryTimes = GetRequestRetryTimes();
                for (uint num = 0U; num <= requestRetryTimes; num += 1U)
                {
                    if (RequestPreviewViaIpc(appId))
                    {
                        return true;
                    }
                    Thread.Sleep(1000);
                }
                return false;
            }

        }
    }
}
