/*
 * Plain data holders for application installation: ApplicationInfo describes one application with
 * its download files, install progress and selection state, and HttpDownloadFile describes one
 * file to fetch over HTTP with its temporary and final paths and expected MD5.
 */
using System.Collections.Generic;

namespace ObveRio.Utility
{
    public class ApplicationInfo
    {
        public string AppId { get; set; }
        public string Name { get; set; }
        public string FilesUrl { get; set; }
        public string VersionId { get; set; }
        public string FilePath { get; set; }

        public double FileSize { get; set; }
        private double filesInstalledSize = 0.0;
        public double FilesInstalledSize
        {
            get
            {
                return filesInstalledSize;
            }
            set
            {
                // The field is written only when the value differs; assigning the same value
                // leaves it untouched.
                if (this.filesInstalledSize != value)
                {
                    this.filesInstalledSize = value;
                }
            }
        }

        public int FilesInstalledCount { get; set; }
        public List<HttpDownloadFile> FileList { get; set; }

        public bool IsSelected { get; set; }
        public bool IsInstalled { get; set; }

        public string Status { get; set; }
        public string Speed { get; set; }
        public double Progress { get; set; }
    }


    public class HttpDownloadFile
    {
        public string FilePath { get; set; }
        public string FinalFilePath { get; set; }
        public string TempFilePath { get; set; }
        /// <summary>
        /// Unlike ApplicationInfo.FileSize, this size is kept as text.
        /// </summary>
        public string FileSize { get; set; }
        public string HttpFileUrl { get; set; }
        public string MD5 { get; set; }
        public bool IsDownloaded { get; set; }
    }
}
