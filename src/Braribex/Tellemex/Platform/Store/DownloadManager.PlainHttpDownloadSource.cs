/*
 * Holds the state of the plain HTTP download source and a factory that bundles the file list, CDN
 * hosts and BI info into a PlainHttpDownloadInfo.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.ConstrainedExecution;
using System.Threading;

using Braribex.Vita.Core.Diagnostics;
using System.Web;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Store
{
    partial class DownloadManager
    {
        #region PlainHttp
        public partial class PlainHttpDownloadSource :
            IDownloadSource
        {
            private PlainHttpDownloadInfo _downloadInfo;

            private CancellationToken _outerCancellationToken;

            private long _bpsTotalBytesRead;
            private long _bps;

            private long _appProgressSize;

            private IProgress<ProgressInfo> _downloadProgressListener;
            private IProgress<EventInfo> _downloadEventListener;

            private DownloadIdentity _downloadIdentity;

            /// <summary>
            /// Builds a PlainHttpDownloadInfo from the base DownloadInfo and stores each argument
            /// unchanged as a property; nothing is validated, so null lists or a zero parallel
            /// count pass through as given.
            /// </summary>
            public static PlainHttpDownloadInfo CreateDownloadInfo(
                DownloadInfo downloadInfo, List<FileItem> fileItems,
                List<string> cdnHosts, string lastDownloadSource, int parallelDownloadCount, DownloadBiInfo downloadBiInfo)
            {
                var plainHttpDownloadInfo = new PlainHttpDownloadInfo(downloadInfo)
                {
                    FileItems = fileItems,
                    CdnHosts = cdnHosts,
                    LastDownloadSource = lastDownloadSource,
                    ParallelDownloadCount = parallelDownloadCount,
                    DownloadBiInfo = downloadBiInfo,
                };
                return plainHttpDownloadInfo;
            }
        }
        #endregion //PlainHttp
    }
}
