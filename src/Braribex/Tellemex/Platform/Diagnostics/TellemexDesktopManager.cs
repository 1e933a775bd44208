/*
 * Finds an installed desktop runtime through a registry install directory, reports whether its
 * launcher process is running, starts it through a registered URI scheme and stops its processes
 * by name. The public static methods on the outer class check Platform.IsWindows and then delegate
 * to the nested Windows class, which builds at most one TellemexDesktopInfo from the install
 * folder. IsRuntimeRunning and KillRuntime re-read that list on each call, so nothing is cached
 * between calls. LegacyConsole is a separate path: it sends GET requests to a local HTTP service
 * and parses the JSON reply into CompactApplicationInfo records. Failures there become empty or
 * false results instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using Braribex.Vita.Core.Diagnostics;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Net;
using Braribex.Vita.Core.Runtime;
using Braribex.Vita.Core.Shell;
using Braribex.Vita.Core.Util;

namespace Braribex.Tellemex.Platform.Diagnostics
{
    internal class TellemexDesktopManager
    {
        /// <summary>
        /// Returns the Windows list, or an empty list on other platforms or when the Windows lookup
        /// yields null, so callers can iterate without a null check.
        /// </summary>
        public static List<TellemexDesktopInfo> GetRuntimeList()
        {
            List<TellemexDesktopInfo> result = null;
            if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                result = Windows.GetRuntimeListInPlatform();
            }
            return result ?? new List<TellemexDesktopInfo>();
        }

        /// <summary>
        /// True as soon as any discovered runtime has a running launcher process; with no install
        /// found the loop has nothing to check and the result is false.
        /// </summary>
        public static bool IsRuntimeRunning()
        {
            List<TellemexDesktopInfo> runtimeList = GetRuntimeList();
            foreach (TellemexDesktopInfo tellemexDesktopInfo in runtimeList)
            {
                if (IsRuntimeRunning(tellemexDesktopInfo))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The platform check short-circuits, so the Windows process lookup runs only on Windows.
        /// </summary>
        private static bool IsRuntimeRunning(TellemexDesktopInfo tellemexDesktopInfo)
        {
            return Braribex.Vita.Core.Runtime.Platform.IsWindows && Windows.IsRuntimeRunningInPlatform(tellemexDesktopInfo);
        }

        /// <summary>
        /// Prefers the "tellemex" scheme and falls back to "vive". A scheme only counts if its
        /// registered handler's command file exists on disk.
        /// </summary>
        public static bool LaunchRuntimeViaUri()
        {
            string scheme = "tellemex";
            UriSchemeManager.UriSchemeInfo uriScheme = UriSchemeManager.GetInstance().GetSystemUriScheme(scheme);
            if (!File.Exists(uriScheme.CommandPath))
            {
                scheme = "vive";
                uriScheme = UriSchemeManager.GetInstance().GetSystemUriScheme(scheme);
            }
            // Reached with whichever scheme passed the first check; when neither handler file
            // exists, no launch is attempted and false is returned without logging.
            if (!File.Exists(uriScheme.CommandPath))
            {
                return false;
            }
            try
            {
                string uri = scheme + "://launchtellemex/";
                Logger.GetInstance(typeof(SteamVRManager)).Info("Try to launch TellemexDesktop via URI: \"" + uri + "\"", "LaunchRuntimeViaUri");
                // UseShellExecute makes the shell resolve the URI through its registered handler
                // rather than treating it as an executable path; the returned Process, which may
                // be null when the shell hands the launch off, is disposed at once because only
                // the start matters.
                using (Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }))
                {
                }
                // True means the shell accepted the URI, not that the runtime is up;
                // IsRuntimeRunning is the way to confirm that.
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the launch is logged and turned into a false result.
                Logger.GetInstance(typeof(SteamVRManager)).Error("Can not launch TellemexDesktop via URI: " + ex.Message, "LaunchRuntimeViaUri");
            }
            return false;
        }

        /// <summary>
        /// Tries every discovered runtime even after one fails and returns false if any attempt
        /// failed; with nothing installed the result is true, because there was nothing to stop.
        /// </summary>
        public static bool KillRuntime()
        {
            bool result = true;
            List<TellemexDesktopInfo> runtimeList = GetRuntimeList();
            foreach (TellemexDesktopInfo tellemexDesktopInfo in runtimeList)
            {
                if (!KillRuntime(tellemexDesktopInfo))
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Off Windows this returns false, but GetRuntimeList is always empty there, so this call
        /// is not reached.
        /// </summary>
        private static bool KillRuntime(TellemexDesktopInfo tellemexDesktopInfo)
        {
            return Braribex.Vita.Core.Runtime.Platform.IsWindows && Windows.KillRuntimeInPlatform(tellemexDesktopInfo);
        }

        /// <summary>
        /// Holds one entry of the local service's application list; ParseCompactApplicationList
        /// fills each property from the JSON key of the same name.
        /// </summary>
        public class CompactApplicationInfo
        {
            public string AppId { get; set; }

            public int ApplicationStatus { get; set; }

            /// <summary>
            /// Parsed as an int and then cast, so a negative JSON value wraps to a large unsigned
            /// number; for example -1 becomes 4294967295.
            /// </summary>
            public uint ChangeCount { get; set; }

            public long DownloadProgressSize { get; set; }

            public string ItemGuid { get; set; }

            public int PercentDownloaded { get; set; }

            /// <summary>
            /// DateTime.MinValue when the JSON string is missing or cannot be read as a serialized
            /// date.
            /// </summary>
            public DateTime PurchaseTime { get; set; }

            public DateTime SubscriptionExpirationDate { get; set; }

            public long TotalDownloadSize { get; set; }
        }

        /// <summary>
        /// Client for a local HTTP web service; both calls build a GET URL from BaseUri and read
        /// the whole body as UTF-8. They return a default result when the request cannot be
        /// created, when the response has no stream, or when the request throws.
        /// </summary>
        public class LegacyConsole
        {
            private const string BaseUri = "http://localhost:35447/BRARIBEX.VR.Marketplace.StoreServices/StoreManagerWebServer";

            /// <summary>
            /// A blank appId and a filter of zero or less are left out of the query; with both
            /// present, the two pairs are joined by '&amp;' after '?', and with neither there is no
            /// query string at all.
            /// </summary>
            public static List<CompactApplicationInfo> GetCompactApplicationList(string appId, int filter)
            {
                HashSet<string> parameters = new HashSet<string>();
                if (!string.IsNullOrWhiteSpace(appId))
                {
                    parameters.Add("appId=" + appId);
                }
                if (filter > 0)
                {
                    parameters.Add("filter=" + filter);
                }
                string query = string.Join("&", parameters.ToList());
                if (!string.IsNullOrEmpty(query))
                {
                    query = "?" + query;
                }
                Uri uri = new Uri(BaseUri + "/GetCompactApplicationList" + query);
                var request = WebRequestFactory.GetInstance().GetHttpWebRequest(uri);
                if (request == null)
                {
                    return new List<CompactApplicationInfo>();
                }
                // Stays empty if the request throws, so the parse below produces an empty list
                // instead of the exception reaching the caller.
                string content = string.Empty;
                request.Method = "GET";
                try
                {
                    using (WebResponse response = request.GetResponse())
                    {
                        using (Stream stream = response.GetResponseStream())
                        {
                            if (stream == null)
                            {
                                return new List<CompactApplicationInfo>();
                            }
                            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                            {
                                content = reader.ReadToEnd();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(LegacyConsole)).Error(ex.ToString(), "GetCompactApplicationList");
                }
                return ParseCompactApplicationList(content);
            }

            /// <summary>
            /// Sends the machine id to the Echo endpoint and treats the service as active only if
            /// the body is exactly that id in double quotes, which is how a JSON string reply is
            /// written.
            /// </summary>
            public static bool IsActive()
            {
                string machineId = Braribex.Vita.Core.Runtime.Platform.GetMachineId();
                Uri uri = new Uri(BaseUri + "/Echo?message=" + machineId);
                var request = WebRequestFactory.GetInstance().GetHttpWebRequest(uri);
                if (request == null)
                {
                    return false;
                }
                string content = string.Empty;
                request.Method = "GET";
                try
                {
                    using (WebResponse response = request.GetResponse())
                    {
                        using (Stream stream = response.GetResponseStream())
                        {
                            if (stream == null)
                            {
                                return false;
                            }
                            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                            {
                                content = reader.ReadToEnd();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(LegacyConsole)).Error(ex.ToString(), "IsActive");
                }
                // An empty body from a failed request can never match, because the expected value
                // always contains at least the two quote characters.
                return ("\"" + machineId + "\"").Equals(content);
            }

            /// <summary>
            /// Builds one record for each array element that parses as a JSON object and skips the
            /// others; when GetJsonArray returns null, for example for content that is not an
            /// array, the result is an empty list.
            /// </summary>
            private static List<CompactApplicationInfo> ParseCompactApplicationList(string content)
            {
                List<CompactApplicationInfo> result = new List<CompactApplicationInfo>();
                JsonArray jsonArray = JsonFactory.GetInstance().GetJsonArray(content);
                if (jsonArray == null)
                {
                    return result;
                }
                int jsonArraySize = jsonArray.Size();
                for (int i = 0; i < jsonArraySize; i++)
                {
                    JsonObject jsonObject = jsonArray.ParseJsonObject(i);
                    if (jsonObject == null)
                    {
                        continue;
                    }
                    CompactApplicationInfo compactApplicationInfo = new CompactApplicationInfo
                    {
                        AppId = jsonObject.ParseString("AppId"),
                        ApplicationStatus = jsonObject.ParseInt("ApplicationStatus"),
                        ChangeCount = (uint)jsonObject.ParseInt("ChangeCount"),
                        DownloadProgressSize = jsonObject.ParseLong("DownloadProgressSize"),
                        ItemGuid = jsonObject.ParseString("ItemGuid"),
                        PercentDownloaded = jsonObject.ParseInt("PercentDownloaded"),
                        PurchaseTime = ParseJavaScriptDateTime(jsonObject.ParseString("PurchaseTime")),
                        SubscriptionExpirationDate = ParseJavaScriptDateTime(jsonObject.ParseString("SubscriptionExpirationDate")),
                        TotalDownloadSize = jsonObject.ParseLong("TotalDownloadSize")
                    };
                    result.Add(compactApplicationInfo);
                }
                return result;
            }

            /// <summary>
            /// DataContractJsonSerializer expects the escaped \/Date(...)\/ JSON string, so the raw
            /// text is wrapped in quotes and each '/' is escaped to rebuild that literal; for
            /// example /Date(0)/ becomes "\/Date(0)\/" and reads as the Unix epoch in UTC. Blank
            /// input and any parse failure give DateTime.MinValue, and the failure is logged.
            /// </summary>
            private static DateTime ParseJavaScriptDateTime(string data)
            {
                if (string.IsNullOrWhiteSpace(data))
                {
                    return DateTime.MinValue;
                }
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(DateTime));
                MemoryStream mStream = null;
                try
                {
                    mStream = new MemoryStream(Encoding.UTF8.GetBytes("\"" + data.Replace("/", "\\/") + "\""));
                    return (DateTime)serializer.ReadObject(mStream);
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(LegacyConsole)).Error(ex.ToString(), "ParseJavaScriptDateTime");
                }
                finally
                {
                    // Closing in finally releases the stream on both the successful return and the
                    // exception path.
                    if (mStream != null)
                    {
                        mStream.Close();
                    }
                }
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Describes one installed runtime; each file property is null when that file is missing
        /// from the install folder, and LaunchUri is null when no scheme handler file was found.
        /// </summary>
        public class TellemexDesktopInfo
        {
            public DirectoryInfo InstallPath { get; set; }

            /// <summary>
            /// Taken from the launcher file's version properties.
            /// </summary>
            public string InstallVersion { get; set; }

            public FileInfo LaunchPath { get; set; }

            public Uri LaunchUri { get; set; }

            public FileInfo TellemexDesktopPath { get; set; }

            public FileInfo TellemexDesktopHelperPath { get; set; }

            public FileInfo TellemexDesktopServicePath { get; set; }
        }

        /// <summary>
        /// Handles discovery and process control on Windows; the outer class checks
        /// Platform.IsWindows before calling in.
        /// </summary>
        internal class Windows
        {
            /// <summary>
            /// Yields an empty list when the registry has no usable install directory.
            /// </summary>
            internal static List<TellemexDesktopInfo> GetRuntimeListInPlatform()
            {
                DirectoryInfo runtimePath = GetRuntimePath();

                if (runtimePath == null)
                {
                    return new List<TellemexDesktopManager.TellemexDesktopInfo>();
                }
                return GetRuntimeListFrom(runtimePath);
            }

            /// <summary>
            /// Resolves relativePath under the install folder and returns it only if the file
            /// exists, so a missing component shows up as a null property instead of a path to
            /// nothing.
            /// </summary>
            private static FileInfo GetRuntimeComponentPath(DirectoryInfo runtimePath, string relativePath)
            {
                if (runtimePath == null)
                {
                    return null;
                }
                FileInfo file = new FileInfo(Path.Combine(runtimePath.FullName, relativePath));
                if (!file.Exists)
                {
                    return null;
                }
                return file;
            }

            /// <summary>
            /// Produces at most one entry: the folder must exist and contain the launcher
            /// executable, otherwise the list stays empty even if other components are present.
            /// </summary>
            private static List<TellemexDesktopInfo> GetRuntimeListFrom(DirectoryInfo runtimePath)
            {
                List<TellemexDesktopInfo> list = new List<TellemexDesktopInfo>();
                if (runtimePath == null || !runtimePath.Exists)
                {
                    return list;
                }
                TellemexDesktopInfo tellemexDesktopInfo = new TellemexDesktopInfo
                {
                    InstallPath = runtimePath,
                    LaunchPath = GetRuntimeComponentPath(runtimePath, "Vive.exe"),
                    TellemexDesktopPath = GetRuntimeComponentPath(runtimePath, "Vive.exe"),
                    TellemexDesktopHelperPath = GetRuntimeComponentPath(runtimePath, "TellemexDesktopHelper.exe"),
                    TellemexDesktopServicePath = GetRuntimeComponentPath(runtimePath, "TellemexDesktopService.exe")
                };
                if (tellemexDesktopInfo.LaunchPath == null)
                {
                    return list;
                }
                // The version is read only here, after the launcher is known to exist.
                tellemexDesktopInfo.InstallVersion = FilePropertiesInfo.GetPropertiesInfo(tellemexDesktopInfo.LaunchPath).Version;
                // Uses the same scheme preference as LaunchRuntimeViaUri, but a missing handler
                // only leaves LaunchUri null and does not drop the entry.
                string scheme = "tellemex";
                UriSchemeManager.UriSchemeInfo uriScheme = UriSchemeManager.GetInstance().GetSystemUriScheme(scheme);
                if (!File.Exists(uriScheme.CommandPath))
                {
                    scheme = "vive";
                    uriScheme = UriSchemeManager.GetInstance().GetSystemUriScheme(scheme);
                }
                if (File.Exists(uriScheme.CommandPath))
                {
                    tellemexDesktopInfo.LaunchUri = new Uri(scheme + "://launchtellemex/");
                }
                list.Add(tellemexDesktopInfo);
                return list;
            }

            /// <summary>
            /// Reads InstallDir from the machine-wide registry key; returns null when the value is
            /// blank, the path is malformed or the folder does not exist.
            /// </summary>
            private static DirectoryInfo GetRuntimePath()
            {
                string installDir = Registry.GetStringValue(Registry.Hive.LocalMachine, "SOFTWARE\\BRARIBEX\\Tellemex\\Desktop", "InstallDir");
                if (string.IsNullOrWhiteSpace(installDir))
                {
                    return null;
                }
                // Strips one pair of surrounding quotes, so a stored value of "C:\App" with its
                // quotes becomes C:\App.
                if (installDir.StartsWith("\"") && installDir.EndsWith("\""))
                {
                    installDir = installDir.Substring(1, installDir.Length - 2);
                }
                try
                {
                    // DirectoryInfo throws on an invalid path string, and the catch logs this and
                    // falls through to null.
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

            /// <summary>
            /// GetProcessesByName takes the name without its extension, so ".exe" is trimmed first;
            /// for example App.exe is looked up as App.
            /// </summary>
            internal static bool IsRuntimeRunningInPlatform(TellemexDesktopInfo tellemexDesktopInfo)
            {
                FileInfo tellemexLauncherPath = tellemexDesktopInfo?.LaunchPath;
                string processFileName = tellemexLauncherPath?.Name;
                if (string.IsNullOrWhiteSpace(processFileName))
                {
                    return false;
                }
                if (processFileName.EndsWith(".exe"))
                {
                    processFileName = processFileName.Substring(0, processFileName.Length - ".exe".Length);
                }
                // Counts any process with that name on the local computer, not only the ones
                // started from this install folder.
                return Process.GetProcessesByName(processFileName).Length > 0;
            }

            /// <summary>
            /// Stops in order: launcher, then service, then helper. The &amp;&amp; chain skips the
            /// later ones after the first failure.
            /// </summary>
            internal static bool KillRuntimeInPlatform(TellemexDesktopInfo tellemexDesktopInfo)
            {
                // A null info makes every path null, which KillRuntimeProcessFrom treats as
                // nothing to stop, so the result is true.
                bool tellemexLauncherKilled = KillRuntimeProcessFrom(tellemexDesktopInfo?.LaunchPath);
                bool serviceKilled = tellemexLauncherKilled && KillRuntimeProcessFrom(tellemexDesktopInfo?.TellemexDesktopServicePath);
                return serviceKilled && KillRuntimeProcessFrom(tellemexDesktopInfo?.TellemexDesktopHelperPath);
            }

            /// <summary>
            /// Returns true when there is no file to match, so an absent component never stops the
            /// chain in KillRuntimeInPlatform.
            /// </summary>
            private static bool KillRuntimeProcessFrom(FileInfo file)
            {
                if (file == null || !file.Exists)
                {
                    return true;
                }
                string fileName = file.Name;
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    return true;
                }
                if (fileName.EndsWith(".exe"))
                {
                    fileName = fileName.Substring(0, fileName.Length - ".exe".Length);
                }
                bool result = true;
                // Every process with the file's base name is stopped, whatever folder it runs
                // from.
                Process[] array = Process.GetProcessesByName(fileName);
                for (int i = 0; i < array.Length; i++)
                {
                    // Each Process is disposed after its attempt; one failure marks the result
                    // false, but the loop goes on with the remaining processes.
                    using (Process process = array[i])
                    {
                        try
                        {
                            // CloseMainWindow only posts a close request, and Kill follows
                            // straight away; WaitForExit then waits up to 5000 ms, and its return
                            // value is ignored, so a timeout does not count as a failure.
                            process.CloseMainWindow();
                            process.Kill();
                            process.WaitForExit(5000);
                        }
                        catch (Exception ex)
                        {
                            result = false;
                            Logger.GetInstance(typeof(TellemexDesktopManager)).Error("Can not kill TellemexDesktop process \"" + fileName + "\": " + ex.Message, "KillRuntimeProcessFrom");
                        }
                    }
                }
                return result;
            }
        }
    }
}
