/*
 * Holds the data shapes used around log collection: a user's issue report, empty event argument
 * types that mark collection starting and stopping, and LogFolder, which describes one log source
 * to gather. LogFolder settles its source path once in the constructor, either taken as given or
 * read from the registry and joined with a subfolder, and carries the filter and target naming
 * settings used when the logs are copied.
 */
using System;
using ObveRio.Utility;

namespace ObveRio.Model.LogCollector
{
    public class UserDetail
    {
        public long TraceNumber { get; set; }
        public string AppId { get; set; }
        public string CustomerID { get; set; }
        public string Description { get; set; }
        public string Email { get; set; }
        public string IssueCategory { get; set; }
        public string IssueType { get; set; }
        public string Source { get; set; }
        public string Name { get; set; }
        public string DeviceModel { get; set; }
        public string Country { get; set; }
        public string ExistingTicket { get; set; }
    }

    public class StartCollectLogEventArgs : EventArgs
    {
    }

    public class StopCollectLogEventArgs : EventArgs
    {
    }

    public class LogFolder
    {
        public string LogOwner { get; set; } // display on log collection page
        public string LogPath { get; set; } // log folder path
        public string TargetFolder { get; set; } // folder to save log
        public int FilterDays { get; set; }
        public FilterType FilterType { get; set; }
        public string TargetFile { get; set; }
        public string TargetFilePostFix { get; set; }
        public bool CopySubDirs { get; set; }

        public LogFolder(string owner, LogPathType logPathType, string keyPath, string keyName, string folder, FilterType type, int days, string targetFolder,
                         string fileName, string fileNamePostFix)
        {
            this.LogOwner = owner;            
            this.FilterType = type;
            this.FilterDays = days;
            this.TargetFolder = targetFolder;
            this.TargetFile = fileName;
            this.TargetFilePostFix = fileNamePostFix;
            switch (logPathType)
            {
                case LogPathType.TYPE_FOLDER:
                    this.LogPath = folder;
                    break;

                case LogPathType.TYPE_REGKEY:
                    string logPath = Utilities.getRegistryValue(keyPath, keyName);
                    // A missing value is only traced, not thrown; LogPath then becomes folder
                    // alone, since concatenating a null or empty string leaves folder unchanged.
                    if (String.IsNullOrEmpty(logPath))
                    {
                        System.Diagnostics.Trace.WriteLine("can't find regkey: " + keyPath);
                    }
                    // The registry value and folder are joined by plain concatenation, so folder
                    // must carry its own separator, e.g. a value of C:\App and a folder of \Logs
                    // give C:\App\Logs.
                    this.LogPath = logPath + folder;
                    break;
                // Any other path type leaves LogPath null.
                default:
                    break;
            }
        }

        /// <summary>
        /// Runs the main constructor first, then sets CopySubDirs; the shorter overload leaves it
        /// false.
        /// </summary>
        public LogFolder(string owner, LogPathType logPathType, string keyPath, string keyName, string folder, FilterType type, int days, string targetFolder,
                         string fileName, string fileNamePostFix, bool copySubDirs) : this(owner, logPathType, keyPath, keyName, folder, type, days, targetFolder,
         fileName, fileNamePostFix)
        {
            this.CopySubDirs = copySubDirs;
        }
    }
}
