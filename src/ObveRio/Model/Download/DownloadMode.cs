/*
 * Downloads an application's files into a local install folder, reports progress and speed, and
 * checks each file by MD5. The first access to the singleton clears the temp folder, reads local
 * JSON app records and works out the install root from them. GetApplicationList and
 * UpdateApplicationFiles ask WebServiceHelper for data for the current account.
 * UpdateApplicationFiles must run before DownloadApplication, because it sets each app's FilePath
 * and FileList and each file's temp and final paths. DownloadApplication fetches the files one at
 * a time and blocks on a shared lock until HandleDownloadComplete checks the file, moves it and
 * pulses.
 */
using Braribex.Tellemex.Globalization.Properties;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Net;
using System.Threading;
using System.Windows;
using ObveRio.Helper;
using ObveRio.Utility;

namespace ObveRio.Model.Download
{
    public class DownloadMode
    {
        /// <summary>
        /// Minimum time between two speed recalculations in HandleDownloadProgress.
        /// </summary>
        private readonly double m_dwSpeedCheckInterval = 3000; //ms
        private static ILog s_log = LogManager.GetLogger(typeof(DownloadMode));

        private static readonly string s_applicationListDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRARIBEX", "Vive", "ApplicationList");
        private static readonly string s_viveDiagDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRARIBEX", "Vive", "ViveDiag");
        private static readonly string s_defaultInstallPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRARIBEX", "Vive", "ViveApps");
        private static readonly string s_prefixTempFileName = "__vive_download_";

        private static ObservableCollection<ApplicationInfo> m_appList = new ObservableCollection<ApplicationInfo>();
        /// <summary>
        /// Raw JSON records read from the application list folder; GuessInstallPath reads only
        /// their FullAppPath entry.
        /// </summary>
        private static List<dynamic> m_appInfoList = new List<dynamic>();

        private static string m_installPath = "";

        private DateTime m_dwSpeedLastUpdate;
        private double m_dwSpeedLastBytes = 0;
        private double m_dwSpeedMBPerSec = 0;

        /// <summary>
        /// Installed size in MB taken just before the current file starts, so the progress and
        /// completion handlers add the current file's MB on top of it.
        /// </summary>
        private double m_lastFilesInstalledSize;
        private double m_bytesReceived;

        /// <summary>
        /// Shared by DownloadApplication, which waits on it, and HandleDownloadComplete, which
        /// pulses it, so only one file is in flight at a time.
        /// </summary>
        private static object m_downloadLock;

        private static DownloadMode instance = null;
        public static DownloadMode Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new DownloadMode();
                    // The lock object is created before anything else so it exists even if the
                    // directory setup below throws.
                    m_downloadLock = new object();
                    try
                    {
                        // The temp folder is emptied so files left by an earlier run are gone; if
                        // creating it throws, Init is skipped and the install path stays empty.
                        Directory.CreateDirectory(s_viveDiagDirectory);
                        ClearFolder(s_viveDiagDirectory);
                        Init();
                    }
                    catch (Exception e)
                    {
                        s_log.Debug("[DownloadHelper] Error at create directory " + s_viveDiagDirectory + ": " + e.ToString());
                    }
                }
                return instance;
            }
        }

        public DownloadMode()
        {
        }

        private static void Init()
        {
            m_appList = new ObservableCollection<ApplicationInfo>();
            m_appInfoList.Clear();
            m_installPath = "";
            CollectAppInfos();
            GuessInstallPath();
        }

        /// <summary>
        /// Directory.GetFiles returns full paths, so Path.Combine gives back fName unchanged. A
        /// file whose JSON deserializes to null is logged and skipped. Any exception, such as a
        /// missing folder or bad JSON, stops the loop and keeps the records read so far.
        /// </summary>
        private static void CollectAppInfos()
        {
            s_log.Debug("[CollectAppInfos] Started");
            try
            {
                String[] fArray = Directory.GetFiles(s_applicationListDirectory);
                foreach (string fName in fArray)
                {
                    dynamic jsonObj = JsonConvert.DeserializeObject(System.IO.File.ReadAllText(Path.Combine(s_applicationListDirectory, fName)));
                    if (jsonObj != null)
                    {
                        m_appInfoList.Add(jsonObj);
                    }
                    else
                    {
                        s_log.Debug("[CollectAppInfos] Error at deserializing: " + Path.Combine(s_applicationListDirectory, fName));
                    }
                }
                s_log.Debug("[CollectAppInfos] Collected count: " + m_appInfoList.Count);
            }
            catch (Exception e)
            {
                s_log.Debug("[CollectAppInfos] Error: " + e.ToString());
            }
        }

        /// <summary>
        /// Takes the first record with a non-empty FullAppPath and strips two trailing segments,
        /// matching the root\AppId\VersionId layout that UpdateApplicationFiles builds. For
        /// example, "D:\Apps\7\3\" is trimmed to "D:\Apps\7\3" and becomes "D:\Apps". For "D:\x\y"
        /// the result is "D:", so a backslash is added to give "D:\". If no record yields a path,
        /// the common-data default is used.
        /// </summary>
        private static void GuessInstallPath()
        {
            s_log.Debug("[GuessInstallPath] Started");
            try
            {
                foreach (dynamic appInfo in m_appInfoList)
                {
                    string fullAppPath = appInfo["FullAppPath"];
                    if (!string.IsNullOrEmpty(fullAppPath))
                    {
                        fullAppPath = fullAppPath.TrimEnd(new char[] { '\\' });
                        for (int i = 0; i < 2; i++)
                        {
                            if (fullAppPath.Contains("\\"))
                            {
                                fullAppPath = fullAppPath.Substring(0, fullAppPath.LastIndexOf("\\"));
                            }
                        }
                        if (!fullAppPath.Contains("\\"))
                        {
                            fullAppPath += "\\";
                        }
                        m_installPath = fullAppPath;
                        s_log.Debug("[GuessInstallPath] Found: " + m_installPath);
                        break;
                    }
                }

                if (string.IsNullOrEmpty(m_installPath))
                {
                    m_installPath = s_defaultInstallPath;
                    s_log.Debug("[GuessInstallPath] Not found, use default: " + m_installPath);
                }
            }
            catch (Exception e)
            {
                s_log.Debug("[GuessInstallPath] Error: " + e.ToString());
            }
        }

        public List<ApplicationInfo> GetApplicationList()
        {
            s_log.Debug("[GetApplicationList] Started");
            AccountHelper.AccountInfo accountInfo = AccountHelper.GetInstance().GetAccountInfo();
            if (accountInfo != null)
            {
                if (AccountHelper.StatusCode.OK == accountInfo.Status)
                {
                    s_log.Debug("[GetApplicationList] End with app count: " + m_appList?.Count);
                    // Returns null when there is no account info or its status is not OK.
                    return WebServiceHelper.GetApplicationList(accountInfo.Id, accountInfo.AuthToken);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns false only when the account is missing or not OK; otherwise it fills appInfo
        /// from the server's file list and reports true.
        /// </summary>
        public bool UpdateApplicationFiles(ApplicationInfo appInfo)
        {
            s_log.Debug("[UpdateApplicationFiles] Started appInfo.AppId: " + appInfo.AppId);
            AccountHelper.AccountInfo accountInfo = AccountHelper.GetInstance().GetAccountInfo();
            if (accountInfo == null || accountInfo.Status != AccountHelper.StatusCode.OK)
            {
                return false;
            }

            appInfo.FilePath = Path.Combine(m_installPath, appInfo.AppId, appInfo.VersionId);
            List<HttpDownloadFile> fileList = WebServiceHelper.GetAppFileList(accountInfo.Id, accountInfo.AuthToken, appInfo.FilesUrl);
            double dTotalFileSize = 0;
            int nFilesInstalledCount = 0;
            double dFilesInstalledSize = 0;
            // Iterates over a copy, so files can be removed from fileList inside the loop.
            foreach (HttpDownloadFile file in fileList.ToArray())
            {
                String relativePath = file.FilePath.Replace("/", "\\");
                String finalFilePath = Path.Combine(appInfo.FilePath, relativePath);
                // Entries whose resolved path falls outside the app's version folder, such as
                // "../../x.dll", are dropped from the list entirely.
                if (!IsInsideFolder(appInfo.FilePath, finalFilePath))
                {
                    s_log.Debug("[UpdateApplicationFiles] Skipped file outside app folder: " + file.FilePath);
                    fileList.Remove(file);
                    continue;
                }
                file.FinalFilePath = finalFilePath;
                // Only the file name is kept for the temp path. For example, "bin/x64/app.dll"
                // becomes the prefix plus "app.dll" inside the temp folder.
                file.TempFilePath = Path.Combine(s_viveDiagDirectory, s_prefixTempFileName + relativePath.Substring(relativePath.LastIndexOf("\\") + 1));

                // FileSize is a byte count given as a string; the total counts every kept file,
                // installed or not.
                dTotalFileSize += Convert.ToDouble(file.FileSize);

                // A file already on disk whose MD5 matches is marked as downloaded and counted.
                // Files already flagged IsDownloaded skip this check and are not added to the
                // counts.
                if (!file.IsDownloaded
                        && File.Exists(file.FinalFilePath))
                {
                    String md5 = MD5Utils.GetFileMD5(file.FinalFilePath);
                    if (md5 == file.MD5)
                    {
                        file.IsDownloaded = true;
                        nFilesInstalledCount += 1;
                        dFilesInstalledSize += double.Parse(file.FileSize);
                    }
                }
            }

            appInfo.FileList = fileList;
            // Bytes are converted to MB and rounded to two places. For example, 5,242,880 bytes
            // gives 5.0.
            appInfo.FileSize = Math.Round(dTotalFileSize / 1048576, 2);
            appInfo.FilesInstalledCount = nFilesInstalledCount;
            appInfo.FilesInstalledSize = Math.Round(dFilesInstalledSize / 1048576, 2);
            // Every file is already valid, so the app is shown as finished with 100% progress and
            // no speed text.
            if (nFilesInstalledCount == appInfo.FileList.Count)
            {
                appInfo.Status = Resources.vivediag_issuepage_download_finish;
                appInfo.IsInstalled = true;
                appInfo.Progress = 100;
                appInfo.Speed = "";
            }
            else if (nFilesInstalledCount < appInfo.FileList.Count)
            {
                appInfo.Status = Resources.vivediag_issuepage_status_incompleted;
            }
            else
            {
                appInfo.Status = Resources.vivediag_issuepage_status_size_error;
                appInfo.Speed = "";
            }

            s_log.Debug("[UpdateApplicationFiles] End appInfo.AppId: " + appInfo.AppId + " files count: " + fileList?.Count);
            return true;
        }

        /// <summary>
        /// Does nothing unless UpdateApplicationFiles has already filled FilePath and a non-empty
        /// FileList. The first exception stops all remaining files.
        /// </summary>
        internal void DownloadApplication(ApplicationInfo selectedApp, Action downloadProgressCallback)
        {
            s_log.Debug("[DownloadApplication] Started appInfo.AppId: " + selectedApp?.AppId);
            if (selectedApp == null
                || string.IsNullOrEmpty(selectedApp.FilePath)
                || selectedApp.FileList == null
                || selectedApp.FileList.Count == 0)
            {
                return;
            }

            selectedApp.Status = Resources.vivediag_issuepage_download_start;
            // Resetting the byte baseline to zero makes the first progress event start a new speed
            // sample.
            m_dwSpeedMBPerSec = 0;
            m_dwSpeedLastBytes = 0;

            foreach (HttpDownloadFile file in selectedApp.FileList)
            {
                if (file.IsDownloaded)
                {
                    continue;
                }

                try
                {
                    // Captured per file so the progress and completion handlers can build the
                    // total from the size before this file.
                    m_lastFilesInstalledSize = selectedApp.FilesInstalledSize;
                    // A new client is used for each file and is disposed only after the completion
                    // handler has pulsed.
                    using (WebClient webClient = new WebClient())
                    {
                        webClient.DownloadProgressChanged += delegate (object sender, DownloadProgressChangedEventArgs e)
                        {
                            HandleDownloadProgress(sender, e, selectedApp, downloadProgressCallback);
                        };
                        webClient.DownloadFileCompleted += delegate (object sender, AsyncCompletedEventArgs e)
                        {
                            HandleDownloadComplete(sender, e, selectedApp, file, downloadProgressCallback);
                        };

                        //The thread will be locked until it received pulse signal
                        lock (m_downloadLock)
                        {
                            webClient.DownloadFileAsync(new Uri(file.HttpFileUrl), file.TempFilePath);
                            // Wait releases the lock while blocking, which lets
                            // HandleDownloadComplete take it, verify the file and pulse; the loop
                            // then moves to the next file.
                            Monitor.Wait(m_downloadLock);
                        }
                    }
                }
                catch (Exception e)
                {
                    s_log.Debug("[DownloadApplication] Error: " + e.ToString());

                    // Delete the downloaded file (even not completed) if something wrong (e.g MD5 error or CMD Exception)
                    DeleteFile(file);

                    //Send pulse signal to downloading thread after abnormal completed
                    lock (m_downloadLock)
                    {
                        Monitor.Pulse(m_downloadLock);
                    }

                    break;
                }
            }

            s_log.Debug("[DownloadApplication] End appInfo.AppId: " + selectedApp.AppId + " appInfo.Status: " + selectedApp.Status);
        }

        /// <summary>
        /// Speed is calculated from changes in the installed size in MB, so the result is in MB/s.
        /// For example, growth from 10.0 to 25.0 MB over 5 s gives 3 MB/s. While the installed size
        /// stays at 0, every event restarts the sample.
        /// </summary>
        private void HandleDownloadProgress(object sender, DownloadProgressChangedEventArgs e, ApplicationInfo selectedApp, Action downloadProgressCallback)
        {
            if (m_dwSpeedLastBytes == 0)
            {
                m_dwSpeedLastUpdate = DateTime.Now;
                m_dwSpeedLastBytes = selectedApp.FilesInstalledSize;
            }
            else
            {
                DateTime dtNow = DateTime.Now;
                TimeSpan tsSpan = dtNow - m_dwSpeedLastUpdate;
                double dDeltaSize = selectedApp.FilesInstalledSize - m_dwSpeedLastBytes;
                // The value is updated only after more than 3000 ms and only if the size grew, so
                // short bursts do not make it jump.
                if (dDeltaSize > 0 && tsSpan.TotalMilliseconds > m_dwSpeedCheckInterval)
                {
                    m_dwSpeedMBPerSec = dDeltaSize / tsSpan.TotalSeconds;
                    m_dwSpeedLastBytes = selectedApp.FilesInstalledSize;
                    m_dwSpeedLastUpdate = dtNow;
                }
            }

            // Need invoke asynchronously or will block download thread!
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // BytesReceived counts only the current file. For example, 12.5 MB installed
                // before it plus 3,145,728 bytes received (3.0 MB) shows 15.5 MB.
                m_bytesReceived = Math.Round(e.BytesReceived / 1048576.0, 2);
                // The shown size only ever goes up, so late or reordered dispatcher updates cannot
                // make it drop.
                if (selectedApp.FilesInstalledSize < m_lastFilesInstalledSize + m_bytesReceived)
                {
                    selectedApp.FilesInstalledSize = m_lastFilesInstalledSize + m_bytesReceived;
                }
                selectedApp.Speed = m_dwSpeedMBPerSec == 0 ? "" : ", " + string.Format("{0:0.##}", m_dwSpeedMBPerSec) + " MB/s";

                downloadProgressCallback();
            });
        }

        /// <summary>
        /// The download is judged only by the MD5 of the temp file. A match moves the file into
        /// place and checks it again; a mismatch deletes only the temp file. In both cases the
        /// waiting loop is pulsed at the end.
        /// </summary>
        private void HandleDownloadComplete(object sender, AsyncCompletedEventArgs e, ApplicationInfo selectedApp, HttpDownloadFile file, Action downloadProgressCallback)
        {
            lock (m_downloadLock)
            {
                String md5 = MD5Utils.GetFileMD5(file.TempFilePath);

                if (md5 == file.MD5)
                {
                    if (MoveFile(file))
                    {
                        md5 = MD5Utils.GetFileMD5(file.FinalFilePath);
                        if (md5 == file.MD5)
                        {
                            file.IsDownloaded = true;

                            // Compares by reference, so only the list entry for this file updates
                            // the count and size.
                            foreach (HttpDownloadFile f2 in selectedApp.FileList)
                            {
                                if (f2 == file)
                                {
                                    selectedApp.FilesInstalledCount += 1;
                                    double dFinishedFileSize = Math.Round(Convert.ToDouble(file.FileSize) / 1048576, 2);
                                    // Sets the total from the baseline plus the whole file's size,
                                    // replacing the partial value written by the progress handler.
                                    selectedApp.FilesInstalledSize = m_lastFilesInstalledSize + dFinishedFileSize;

                                    downloadProgressCallback();
                                }
                            }

                            // Once every file counts as installed, the status changes to finished
                            // and the callback runs again.
                            if (selectedApp.FilesInstalledCount == selectedApp.FileList.Count)
                            {
                                selectedApp.Status = Resources.vivediag_issuepage_download_finish;
                                downloadProgressCallback();
                            }
                        }
                    }
                }
                else
                {
                    // Delete the downloaded file (error verifying MD5)
                    DeleteFile(file, true);
                }

                // Send pulse signal to downloading thread after completed (Always include complete or exception)
                Monitor.Pulse(m_downloadLock);
            }
        }

        /// <summary>
        /// GetFullPath resolves ".." segments first. The trailing separator stops "C:\A\1\2" from
        /// matching "C:\A\1\20\x". The comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string root = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replaces any existing final file and creates its parent folders. Returns false if the
        /// temp file is missing or any file operation throws, after logging the error.
        /// </summary>
        private bool MoveFile(HttpDownloadFile file)
        {
            try
            {
                if (File.Exists(file.TempFilePath))
                {
                    if (File.Exists(file.FinalFilePath))
                    {
                        File.Delete(file.FinalFilePath);
                    }

                    FileInfo newFile = new FileInfo(file.FinalFilePath);
                    newFile.Directory.Create();
                    File.Move(file.TempFilePath, file.FinalFilePath);
                    return true;
                }
            }
            catch (Exception e)
            {
                s_log.Debug("[MoveFile] Error: " + e.ToString());
            }

            return false;
        }

        /// <summary>
        /// Deletes the folder's contents recursively but keeps the folder itself; the first error
        /// stops the rest and is logged.
        /// </summary>
        private static void ClearFolder(string FolderName)
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(FolderName);

                foreach (FileInfo fi in dir.GetFiles())
                {
                    fi?.Delete();
                }

                foreach (DirectoryInfo di in dir.GetDirectories())
                {
                    ClearFolder(di.FullName);
                    di?.Delete();
                }
            }
            catch (Exception e)
            {
                s_log.Error("[ClearFolder] Error: " + e.ToString());
            }
        }

        /// <summary>
        /// With tempOnly, the installed file is kept and only the temp file is removed.
        /// </summary>
        private void DeleteFile(HttpDownloadFile file, bool tempOnly = false)
        {
            // Each delete is tried separately, so failing to remove one file does not stop the
            // attempt on the other.
            if (!tempOnly && File.Exists(file.FinalFilePath))
            {
                try
                {
                    File.Delete(file.FinalFilePath);
                }
                catch (Exception e)
                {
                    s_log.Debug("[DeleteFile] Error file.FinalFilePath: " + file.FinalFilePath + " error: " + e.ToString());
                }
            }

            if (File.Exists(file.TempFilePath))
            {
                try
                {
                    File.Delete(file.TempFilePath);
                }
                catch (Exception e)
                {
                    s_log.Debug("[DeleteFile] Error file.TempFilePath: " + file.TempFilePath + " error: " + e.ToString());
                }
            }
        }
    }
}
