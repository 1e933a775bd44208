/*
 * Gathers diagnostic logs into a temporary folder and packs them into a password-protected zip.
 * InitLogCollector must run first. It records the zip root and builds the static list of LogFolder
 * sources from an embedded JSON resource, switching to a built-in list if reading or parsing
 * fails, then appends entries for an external collector's output and an event-log export.
 * StartCollectLogs resets the collector's folder, runs the external collector and the event-log
 * export, copies each source through DirectoryCopy into <zip root>\tmp\<TargetFolder>, and deletes
 * the collector's folder at the end. ZipFolder then clears loose files under the zip root and
 * writes the archive.
 */
using Ionic.Zip;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using System.Globalization;

using Braribex.Vita.Core.Diagnostics;
using ObveRio.Utility;


namespace ObveRio.Model.LogCollector
{
    public class LogCollector
    {
        /// <summary>
        /// Output folder of the external collector. It is emptied and recreated before each
        /// collection, copied through its own list entry, and deleted afterwards.
        /// </summary>
        private static readonly string _cosmosLogDirectoryPath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRARIBEX\\ObveRio\\CosmosLog");
        /// <summary>
        /// Passed to the external collector as its first argument, and also used as the age limit
        /// in days of that collector's list entry.
        /// </summary>
        private const int CosmosLogFilterDays = 3;

        /// <summary>
        /// Shared list of sources, filled by InitLogCollector and walked in order by
        /// StartCollectLogs. Being static, it lives for the whole process.
        /// </summary>
        private static List<LogFolder> g_logFolders = new List<LogFolder>();
        /// <summary>
        /// Root folder: copies go under it into tmp\&lt;TargetFolder&gt;, and ZipFolder deletes the
        /// loose files in it.
        /// </summary>
        private static string g_zipPath;
        private static string ZIP_PASSWORD = "<ZIP_PASSWORD>";
        /// <summary>
        /// Set by InitLogCollector and used by DirectoryCopy for case-insensitive prefix and suffix
        /// tests, so InitLogCollector must run before StartCollectLogs.
        /// </summary>
        private static CompareInfo g_compareInfo;

        public static void InitLogCollector(string zipPath)
        {
            g_compareInfo = CultureInfo.InvariantCulture.CompareInfo;

            g_zipPath = zipPath;

            string configJson;
            Stream jsonStream = null;
            StreamReader reader = null;

            try
            {
                // A missing resource yields a null stream; the StreamReader constructor then
                // throws, which leads to the fallback below.
                jsonStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ObveRio.Properties.logfolders.json");
                reader = new System.IO.StreamReader(jsonStream);
                configJson = reader.ReadToEnd();

                var obj = JObject.Parse(configJson);
                // Expects a top-level logFolders array; AddLogs turns each element into one
                // LogFolder, in file order.
                var jarr = (JArray)obj["logFolders"];

                foreach (var logFolder in jarr)
                {
                    AddLogs(logFolder);
                }
            }
            catch (Exception)
            {
                // Drops entries already added from the JSON, so the built-in list is not mixed
                // with part of the file.
                g_logFolders.Clear();
                AddHardCodeLogFolders();
            }
            finally
            {
                reader?.Dispose();
                jsonStream?.Dispose();
            }

            // These two entries are appended whichever list was loaded above.
            AddCosmosLog();
            AddEventLog();
        }

        private static void AddCosmosLog()
        {
            // Its LogPath is a full folder path, and it sets copySubDirs, so the collector's
            // subfolders are copied as well.
            g_logFolders.Add(new LogFolder(
                "Cosmos Log", LogPathType.TYPE_REGKEY, "", "", _cosmosLogDirectoryPath, FilterType.FILTER_ALL, CosmosLogFilterDays, "CosmosLog", null, null, true));
        }

        private static void AddEventLog()
        {
            string tempPath = "\\TEMP\\";
            // CollectEventLog writes Application.evtx to %Temp%, which this entry expects under
            // LocalApplicationData\TEMP. With filterDays 0 the file is taken whatever its age.
            string logPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + tempPath;

            g_logFolders.Add(new LogFolder(
                "Event Log", LogPathType.TYPE_FOLDER, "", "", logPath, FilterType.FILTER_SINGLEFILE, 0, "EventLog", "Application.evtx", null));
        }

        /// <summary>
        /// Fallback sources used when the embedded JSON can't be read. Each entry is either a fixed
        /// path built from a special folder, or a registry key path and value name paired with a
        /// relative subpath. Entries that share a TargetFolder copy into one destination, where
        /// files of the same name overwrite each other.
        /// </summary>
        private static void AddHardCodeLogFolders()
        {
            // phone serice
            string localAppDataPath = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\BRARIBEX\\Vive\\Logs\\";
            g_logFolders.Add(new LogFolder("owner", LogPathType.TYPE_FOLDER, "", "", localAppDataPath, FilterType.FILTER_ALL, 7, "PhoneService", null, null));

            // phone serice log
            string servicePath = "SOFTWARE\\BRARIBEX\\BRARIBEX Vive\\VivePhoneServices\\";
            g_logFolders.Add(new LogFolder("owner", LogPathType.TYPE_REGKEY, servicePath, "InstallDir", "\\vivephoneinit\\", FilterType.FILTER_SINGLEFILE, 0, "VivePhoneInit", "log.txt", null));

            // BTMgr
            string btmgrPath = "SOFTWARE\\Valve\\Steam\\";
            g_logFolders.Add(new LogFolder("owner", LogPathType.TYPE_REGKEY, btmgrPath, "InstallPath", "\\steamapps\\common\\SteamVR\\tools\\lighthouse\\bin\\win64\\Log\\", FilterType.FILTER_ALL, 7, "BTManager", null, null));

            // BTMgr China
            string btmgrchinaPath = "SOFTWARE\\BraribexVive\\";
            g_logFolders.Add(new LogFolder("owner", LogPathType.TYPE_REGKEY, btmgrchinaPath, "InstallPathPrefix", "\\ViveSetup\\SteamVR\\tools\\lighthouse\\bin\\win64\\Log\\", FilterType.FILTER_ALL, 7, "BTManager_China", null, null));

            // Dashboard
            string vivesetupPath = "Software\\BraribexVive\\";
            g_logFolders.Add(new LogFolder("owner", LogPathType.TYPE_REGKEY, vivesetupPath, "InstallPathPrefix", "\\ViveSetup\\Updater\\App\\Dashboard\\win32\\log\\", FilterType.FILTER_ALL, 7, "Dashboard", null, null));

            // Home
            g_logFolders.Add(new LogFolder("owner", LogPathType.TYPE_REGKEY, vivesetupPath, "InstallPathPrefix", "\\ViveSetup\\Updater\\App\\Home\\win32\\ViveHome_Data\\", FilterType.FILTER_SINGLEFILE, 0, "ViveHome_Data", "output_log.txt", null));
            g_logFolders.Add(new LogFolder("owner", LogPathType.TYPE_REGKEY, vivesetupPath, "InstallPathPrefix", "\\ViveSetup\\Updater\\App\\Home\\win32\\log\\", FilterType.FILTER_ALL, 7, "Home", null, null));

            // ViveSetup
            g_logFolders.Add(new LogFolder("owner", LogPathType.TYPE_REGKEY, vivesetupPath, "InstallPathPrefix", "\\ViveSetup\\", FilterType.FILTER_POSTFIX, 7, "ViveSetup", null, ".txt"));
            g_logFolders.Add(new LogFolder("owner", LogPathType.TYPE_REGKEY, vivesetupPath, "InstallPathPrefix", "\\ViveSetup\\Updater\\Log\\", FilterType.FILTER_POSTFIX, 7, "Updater", null, ".txt"));
            g_logFolders.Add(new LogFolder("owner", LogPathType.TYPE_REGKEY, vivesetupPath, "InstallPathPrefix", "\\ViveSetup\\PCClient\\vrlight\\Log\\", FilterType.FILTER_POSTFIX, 7, "vrlight", null, ".txt"));

            // ProgramData Vive Log
            string commPath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\BRARIBEX\\Vive\\Logs\\";
            g_logFolders.Add(new LogFolder("owner", LogPathType.TYPE_FOLDER, "", "", commPath, FilterType.FILTER_ALL, 7, "ProgramDataBRARIBEXViveLogs", null, null));

            // ProgramData VivDiag Log
            string commVivDiagPath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\BRARIBEX\\Vive\\ViveDiag\\";
            g_logFolders.Add(new LogFolder("owner", LogPathType.TYPE_FOLDER, "", "", commVivDiagPath, FilterType.FILTER_SINGLEFILE, 7, "ProgramDataBRARIBEXViveDiagLogs", "ViveDiag.log.txt", null));

            // C:\Windows\TEMP
            string windowTempPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\TEMP\\";
            g_logFolders.Add(new LogFolder("owner", LogPathType.TYPE_FOLDER, "", "", windowTempPath, FilterType.FILTER_SINGLEFILE, 0, "SystemRootTemp", "update_requester.log", null));
            // FILTER_POSTFIX with a whole file name as the suffix matches that name and any name
            // ending in it, such as x_vita_service_api.log.
            g_logFolders.Add(new LogFolder("owner", LogPathType.TYPE_FOLDER, "", "", windowTempPath, FilterType.FILTER_POSTFIX, 7, "SystemRootTemp", null, "vita_service_api.log"));
            g_logFolders.Add(new LogFolder("owner", LogPathType.TYPE_FOLDER, "", "", windowTempPath, FilterType.FILTER_POSTFIX, 7, "SystemRootTemp", null, "vita_store_api.log"));
            g_logFolders.Add(new LogFolder("owner", LogPathType.TYPE_FOLDER, "", "", windowTempPath, FilterType.FILTER_POSTFIX, 7, "SystemRootTemp", null, "vita_wkstore_api.log"));
 
            // AppData/Local/TEMP
            string localAppDataTempPath = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\TEMP\\";
            // FILTER_PRE_POST_MATCH needs both tests to pass: vive_core.log matches, but
            // vive_core.txt and core.log do not.
            g_logFolders.Add(new LogFolder("owner", LogPathType.TYPE_FOLDER, "", "", localAppDataTempPath, FilterType.FILTER_PRE_POST_MATCH, 7, "ApplicationDataTemp", "vive_", ".log"));
            g_logFolders.Add(new LogFolder("owner", LogPathType.TYPE_FOLDER, "", "", localAppDataTempPath, FilterType.FILTER_PRE_POST_MATCH, 7, "ApplicationDataTemp", "ViveDriver_", ".log"));
            g_logFolders.Add(new LogFolder("owner", LogPathType.TYPE_FOLDER, "", "", localAppDataTempPath, FilterType.FILTER_SINGLEFILE, 0, "ApplicationDataTemp", "dfw.log", null));
            g_logFolders.Add(new LogFolder("owner", LogPathType.TYPE_FOLDER, "", "", localAppDataTempPath, FilterType.FILTER_POSTFIX, 7, "ApplicationDataTemp", null, "vita_api.log"));

            // ProgramFileSteamLogs
            string steamPath = "SOFTWARE\\Valve\\Steam\\";
            g_logFolders.Add(new LogFolder("owner", LogPathType.TYPE_REGKEY, steamPath, "InstallPath", "\\logs\\", FilterType.FILTER_ALL, 7, "ProgramFileSteamLogs", null, null));

            // OpenVR
            string openvrPath = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\openvr\\";
            g_logFolders.Add(new LogFolder("owner", LogPathType.TYPE_FOLDER, "", "", openvrPath, FilterType.FILTER_ALL, 7, "OpenVR", null, null));
            g_logFolders.Add(new LogFolder("owner", LogPathType.TYPE_FOLDER, "", "", openvrPath, FilterType.FILTER_SINGLEFILE, 0, "OpenVR", "openvrpaths.vrpath", null));

            // ProgramDataSteamLogs
            string steamLogPath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Steam\\logs\\";
            g_logFolders.Add(new LogFolder("owner", LogPathType.TYPE_FOLDER, "", "", steamLogPath, FilterType.FILTER_ALL, 7, "ProgramDataSteamLogs", null, null));

            // BRARIBEXAccountLocalAppData
            string braribexAccountLocalAppDataPath = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Braribex\\Identity\\logs\\";
            g_logFolders.Add(new LogFolder("owner", LogPathType.TYPE_FOLDER, "", "", braribexAccountLocalAppDataPath, FilterType.FILTER_PRE_POST_MATCH, 7, "BRARIBEXAccountLocalAppData", "Braribex.Identity.Authenticator", ".svclog"));

            // BRARIBEXAccountProgramFiles
            string braribexAccountProgramFilesPath = System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).Replace(" (x86)", "") + "\\BRARIBEX Account\\logs\\";
            g_logFolders.Add(new LogFolder("owner", LogPathType.TYPE_FOLDER, "", "", braribexAccountProgramFilesPath, FilterType.FILTER_PRE_POST_MATCH, 7, "BRARIBEXAccountProgramFiles", "Braribex.Identity.Service", ".svclog"));

            //帳號Log
            //	C:\ProgramData\BRARIBEX\Identity\logs
            //	C:\Users\< 使用者 >\AppData\Local\BRARIBEX\Identity\logs
            string braribexIdentityPath1 = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\BRARIBEX\\Identity\\logs\\";
            g_logFolders.Add(new LogFolder("Identity", LogPathType.TYPE_FOLDER, "", "", braribexIdentityPath1, FilterType.FILTER_ALL, 7, "ProgramDataIdentityLogs", null, null));
            string braribexIdentityPath2 = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\BRARIBEX\\Identity\\logs\\";
            g_logFolders.Add(new LogFolder("Identity", LogPathType.TYPE_FOLDER, "", "", braribexIdentityPath2, FilterType.FILTER_ALL, 7, "LocalDataIdentityLogs", null, null));
        }

        private static void AddLogs(JToken logFolder)
        {
            // Absent string fields read as null. A missing logType or filterDays throws here or
            // below, which sends InitLogCollector to its built-in fallback.
            string logOwner = (string)logFolder["logOwner"];
            string logType = (string)logFolder["logType"];
            string environmentType = (string)logFolder["environmentType"];
            string logPath = (string)logFolder["logPath"];
            string keyPath = (string)logFolder["keyPath"];
            string keyName = (string)logFolder["keyName"];
            string filterType = (string)logFolder["filterType"];
            int filterDays = (int)logFolder["filterDays"];
            string targetFolder = (string)logFolder["targetFolder"];
            string logFile = (string)logFolder["logFile"];
            string logFilePostFix = (string)logFolder["logFilePostFix"];
            // copySubDirs is optional and defaults to false.
            bool copySubDirs = (logFolder["copySubDirs"] != null) ? (bool)logFolder["copySubDirs"] : false;

            // Empty strings become null, matching the nulls that the built-in entries pass for
            // unused fields.
            if (string.IsNullOrEmpty(logFile))
                logFile = null;

            if (string.IsNullOrEmpty(logFilePostFix))
                logFilePostFix = null;

            if (string.IsNullOrEmpty(keyPath))
                keyPath = null;
            else
                keyPath = keyPath.Replace("/", "\\");

            if (string.IsNullOrEmpty(keyName))
                keyName = null;

            if (string.IsNullOrEmpty(logPath))
                logPath = null;
            else
                logPath = logPath.Replace("/", "\\");


            LogPathType pathType = LogPathType.TYPE_FOLDER;
            FilterType fType = FilterType.FILTER_ALL;

            //Type
            if (logType.Equals("folder"))
            {
                pathType = LogPathType.TYPE_FOLDER;

                string envPath = "";

                // An unlisted environmentType leaves envPath empty, so logPath is used as written.
                switch (environmentType)
                {
                    case "LocalApplicationData":
                        envPath = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                        break;

                    case "CommonApplicationData":
                        envPath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                        break;

                    case "Windows":
                        envPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                        break;

                    case "ProgramFiles":
                        envPath = System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).Replace(" (x86)", "");
                        break;
                }

                // Example: environmentType LocalApplicationData with logPath /a/b/ gives
                // <LocalApplicationData>\a\b\. logPath must start with a separator, because plain
                // concatenation adds none.
                logPath = envPath + logPath;
            }
            else if (logType.Equals("regkey"))
            {
                // Registry entries keep keyPath, keyName and the unprefixed logPath for LogFolder.
                pathType = LogPathType.TYPE_REGKEY;
            }

            //FilterType
            switch (filterType)
            {
                case "FILTER_ALL":
                    fType = FilterType.FILTER_ALL;
                    break;

                case "FILTER_PREFIX":
                    fType = FilterType.FILTER_PREFIX;
                    break;

                case "FILTER_POSTFIX":
                    fType = FilterType.FILTER_POSTFIX;
                    break;

                case "FILTER_SINGLEFILE":
                    fType = FilterType.FILTER_SINGLEFILE;
                    break;

                case "FILTER_PRE_POST_MATCH":
                    fType = FilterType.FILTER_PRE_POST_MATCH;
                    break;
            }

            g_logFolders.Add(new LogFolder(logOwner, pathType, keyPath, keyName, logPath, fType, filterDays, targetFolder, logFile, logFilePostFix, copySubDirs));
        }

        /// <summary>
        /// The cosmos folder is reset, and the external collector and event-log export run to
        /// completion so their output exists before the copy loop. Cancellation is checked only
        /// between entries, and the cosmos folder is still deleted after a cancel.
        /// </summary>
        public static void StartCollectLogs(BackgroundWorker worker)
        {
            int logFoldersCount = g_logFolders.Count;
            Trace.WriteLine("======== Start Collect Logs Total logs: " + logFoldersCount + " ========\r\n");

            TryCreateCosmosTargetDirectory();
            InvokeCosmosLogCollectProcess();
            CollectEventLog();

            for (int index = 0; index < logFoldersCount; ++index)
            {
                if (worker.CancellationPending)
                {
                    break;
                }

                LogFolder logFolder = g_logFolders[index];

                Trace.WriteLine("--- Log:" + (index + 1) + " Owner: " + logFolder.LogOwner + " ---");
                Trace.WriteLine("Log path: " + logFolder.LogPath + " ---");

                // Example: zip root D:\out and TargetFolder Home give D:\out\tmp\Home.
                string dirPath = g_zipPath + "\\tmp\\" + logFolder.TargetFolder;

                try
                {
                    // A failure here, such as a missing source folder, is traced and the loop
                    // moves on to the next entry. Files already copied for this entry stay.
                    DirectoryCopy(logFolder.LogPath,
                                    dirPath,
                                    logFolder.CopySubDirs,
                                    logFolder.FilterDays,
                                    logFolder.FilterType,
                                    logFolder.TargetFile,
                                    logFolder.TargetFilePostFix);
                }
                catch (Exception e)
                {
                    Trace.WriteLine("Collect log failed exception: " + e.Message + " ---");
                }

                // The size line appears only when the destination exists, and DirectoryCopy
                // creates it only after listing the source succeeded.
                if (Directory.Exists(dirPath))
                {
                    DirectoryInfo info = new DirectoryInfo(dirPath);
                    Trace.WriteLine("total size: " + (ReadFormat(DirSize(info))) + " ---");
                }

                Trace.WriteLine("--- Log:" + (index + 1) + " end ---\r\n");
            }

            // The Cosmos Log entry in the loop has already copied this folder's contents, so it
            // can be removed.
            CleanUpCosmosLogDirectory();
        }

        private static void CollectEventLog()
        {
            // Runs cmd hidden and waits for it. The exit code is not read, so the Event Log entry
            // later copies whatever Application.evtx is in place.
            using (Process process = new Process())
            {
                ProcessStartInfo info = new ProcessStartInfo();

                info.WindowStyle = ProcessWindowStyle.Hidden;
                info.FileName = "cmd.exe";
                // /C makes cmd exit after wevtutil. wevtutil exports Application events that match
                // the XPath level and time condition, and /ow:true lets it overwrite an earlier
                // export.
                info.Arguments = "/C wevtutil epl Application /q:\" *[System[(Level = 2) and TimeCreated[timediff(@SystemTime) <= 604800000]]]\" %Temp%\\Application.evtx /ow:true";
                process.StartInfo = info;

                process.Start();
                process.WaitForExit();
            }
        }

        private static void InvokeCosmosLogCollectProcess()
        {
            try
            {
                // The collector's path comes from this registry value.
                string exePath = Utilities.getRegistryValue(@"SOFTWARE\WOW6432Node\BraribexViveEye\ViveEyeSettings", "CollectLog") ;
                // Any running process with the collector's executable name is killed first, so
                // only the run started below remains.
                foreach(Process cosLog in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath)))
                {
                    cosLog.Kill();
                }
                if (!File.Exists(exePath))
                {
                    Trace.WriteLine(String.Format("Cosmos log collector file doesn't exist. FilePath : {0} ---\\r\\n", exePath));
                    return;
                }

                FilePropertiesInfo fileInfo = FilePropertiesInfo.GetPropertiesInfo(new FileInfo(exePath));

                // The collector runs only if its signature verified and the signer subject equals
                // the fixed name. Otherwise the method returns and the cosmos folder stays empty.
                if (!fileInfo.Verified || fileInfo.SubjectName != "BRARIBEX Corp.")
                {
                    Trace.WriteLine(String.Format("Cosmos log collector authentication fail. FilePath : {0} ---\\r\\n", exePath));
                    return;
                }

                // Arguments are the day count and the quoted folder path, for example 3
                // "<folder>", so a path with spaces stays one argument.
                using (Process process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        Arguments = $"{CosmosLogFilterDays}"
                                    + @" """ + $"{_cosmosLogDirectoryPath}" + @"""",
                        FileName = exePath
                    }
                })
                {
                    process.Start();
                    process.WaitForExit();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("Cosmos log collector process error. {0} ---\\r\\n", e));
            }
        }

        private static void CleanUpCosmosLogDirectory()
        {
            try
            {
                // Deletes the whole output folder recursively; a failure is only traced.
                Directory.Delete(_cosmosLogDirectoryPath, true);
            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("Delete cosmos log target directory fail. {0} ---\\r\\n", e));
            }
        }

        private static void TryCreateCosmosTargetDirectory()
        {
            try
            {
                // Deleting first removes output from an earlier run, so it isn't collected again.
                if (Directory.Exists(_cosmosLogDirectoryPath))
                {
                    Directory.Delete(_cosmosLogDirectoryPath, true);
                }

                Directory.CreateDirectory(_cosmosLogDirectoryPath);
            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("Create cosmos log target directory fail. {0} ---\\r\\n", e));
            }
        }

        ////--------------------------------------------------------------------------
        /// calculate all folder size

        public static long DirSize(DirectoryInfo d)
        {
            // Sums the file lengths in d and, recursively, in every subdirectory. StartCollectLogs
            // uses the total for its trace line.
            long size = 0;
            // Add file sizes.
            FileInfo[] fis = d.GetFiles();
            foreach (FileInfo fi in fis)
            {
                size += fi.Length;
            }
            // Add subdirectory sizes.
            DirectoryInfo[] dis = d.GetDirectories();
            size += dis.Sum(di => DirSize(di));
            return size;
        }

        private static string ReadFormat(long size)
        {
            string[] units = new string[] { "B", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };
            // Zero is handled separately because Math.Log of 0 is negative infinity.
            if (size == 0)
                return string.Format("{0}{1:0.#} {2}", null, 0, units[0]);
            var absSize = Math.Abs((double)size);
            // The unit index is the integer base-1024 logarithm, capped at the last unit. For
            // example, 1536 gives a log of 1.06, so index 1, and 1536 / 1024 = 1.5, printed as 1.5
            // KB with at most one decimal.
            var index = (int)Math.Log(absSize, 1024);
            var unit = (index >= units.Length) ? units.Length - 1 : index;

            var readable = absSize / Math.Pow(1024, unit);
            return string.Format("{0}{1:0.#} {2}", (size < 0 ? "-" : null), readable, units[unit]);
        }

        ////--------------------------------------------------------------------------
        private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs, int fileDays, FilterType filterType, string sourceFileName, string sourceFileNamePostFix)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            // Listing a source that doesn't exist throws here, before any destination folder is
            // created.
            DirectoryInfo[] dirs = dir.GetDirectories();
            // If the destination directory doesn't exist, create it. 
            if (!Directory.Exists(destDirName))
                Directory.CreateDirectory(destDirName);

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                // A name filter applies when either name is set. With both null, every file goes
                // straight to the age test, whatever filterType says.
                if (!string.IsNullOrEmpty(sourceFileName) || !string.IsNullOrEmpty(sourceFileNamePostFix))
                {
                    // FILTER_SINGLEFILE copies only the file whose name equals sourceFileName,
                    // ignoring case. Other files fall into the else branch, where no other filter
                    // type matches, so they are skipped.
                    if (filterType == FilterType.FILTER_SINGLEFILE && string.Compare(file.Name, sourceFileName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // TimeSpan.Days counts whole days, so with fileDays 7 a file written 7
                        // days 20 hours ago is copied and one written 8 days ago is not. fileDays
                        // 0 copies a file of any age.
                        if ((DateTime.Now - file.LastWriteTime).Days <= fileDays || fileDays == 0)
                        {
                            string temppath = Path.Combine(destDirName, file.Name);
                            Trace.WriteLine("copy single file: " + file.Name + " ---");
                            // Overwrite is allowed, so a same-named file from another entry with
                            // the same TargetFolder is replaced.
                            file.CopyTo(temppath, true);
                        }
                    }
                    else
                    {
                        // The name must start with sourceFileName and end with
                        // sourceFileNamePostFix, both ignoring case.
                        if (filterType == FilterType.FILTER_PRE_POST_MATCH && (g_compareInfo.IsPrefix(file.Name, sourceFileName, CompareOptions.IgnoreCase) && g_compareInfo.IsSuffix(file.Name, sourceFileNamePostFix, CompareOptions.IgnoreCase)))
                        {
                            if ((DateTime.Now - file.LastWriteTime).Days <= fileDays || fileDays == 0)
                            {
                                Trace.WriteLine(String.Format("Copy pre post fix File: " + file.Name) + " ---");
                                string temppath = Path.Combine(destDirName, file.Name);
                                file.CopyTo(temppath, true);
                            }
                        }
                        else if (filterType == FilterType.FILTER_PREFIX && g_compareInfo.IsPrefix(file.Name, sourceFileName, CompareOptions.IgnoreCase))
                        {
                            if ((DateTime.Now - file.LastWriteTime).Days <= fileDays || fileDays == 0)
                            {
                                Trace.WriteLine("Copy pre file: " + file.Name + " ---");
                                string temppath = Path.Combine(destDirName, file.Name);
                                file.CopyTo(temppath, true);
                            }
                        }
                        else if (filterType == FilterType.FILTER_POSTFIX && g_compareInfo.IsSuffix(file.Name, sourceFileNamePostFix, CompareOptions.IgnoreCase))
                        {
                            if ((DateTime.Now - file.LastWriteTime).Days <= fileDays || fileDays == 0)
                            {
                                Trace.WriteLine("Copy post file: " + file.Name + " ---");
                                string temppath = Path.Combine(destDirName, file.Name);
                                file.CopyTo(temppath, true);
                            }
                        }
                    }
                }
                else
                {
                    if ((DateTime.Now - file.LastWriteTime).Days <= fileDays || fileDays == 0)
                    {
                        Trace.WriteLine("Copy * File: " + file.Name + " ---");
                        string temppath = Path.Combine(destDirName, file.Name);
                        file.CopyTo(temppath, true);
                    }
                }
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs, fileDays, filterType, sourceFileName, sourceFileNamePostFix);
                }
            }
        }

        ////-------------------
        ////	Zip Folder	    //
        ////-------------------
        ///
        public static void ZipFolder(string strSrcFolder, string strDesZipFile)
        {
            // Deletes the files directly under the zip root except log_collect_report.txt,
            // including any earlier archive kept there. Subfolders such as tmp are left, and a
            // delete error silently stops the remaining deletions.
            DirectoryInfo di = new DirectoryInfo(g_zipPath);
            try
            {
                foreach (System.IO.FileInfo file in di.GetFiles())
                {
                    if (!file.Name.Equals("log_collect_report.txt"))
                        file.Delete();
                }
            }
            catch (Exception)
            {
            }

            try
            {
                using (ZipFile zip = new ZipFile())
                {
                    // The archive is protected with ZIP_PASSWORD and receives the contents of
                    // strSrcFolder.
                    zip.Password = ZIP_PASSWORD;

                    zip.AddDirectory(strSrcFolder);
                    zip.Save(strDesZipFile);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("Zip log folder fail. {0} ---\r\n", e));
                // The failure is traced and then rethrown, so the caller sees the error.
                throw;
            }
        }
    }
}
