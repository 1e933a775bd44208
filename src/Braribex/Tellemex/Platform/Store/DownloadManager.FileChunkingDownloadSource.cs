/*
 * Declares the per-download state of FileChunkingDownloadSource, an IDownloadSource: its info,
 * cancellation token, chunk metadata, byte counters and the listeners it reports to. It also
 * provides a static factory that builds a FileChunkingDownloadInfo from a base DownloadInfo plus
 * the chunking parameters.
 */
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace Braribex.Tellemex.Platform.Store
{
    internal abstract partial class DownloadManager
    {
        public partial class FileChunkingDownloadSource : IDownloadSource
        {
            private FileChunkingDownloadInfo _downloadInfo;
            /// <summary>
            /// Supplied from outside the source, so cancelling it is expected to come from the
            /// caller.
            /// </summary>
            private CancellationToken _outerCancellationToken;
            private double _zipCompressionRate;
            private string _zipDestFolder;
            /// <summary>
            /// ConcurrentBag allows adds from several threads at once but keeps no order, so items
            /// cannot be assumed to come back in the order they were added.
            /// </summary>
            private ConcurrentBag<ChunkFileDotJsonInfo> _chunkFileDotJsonInfos;
            private List<ChunkPartInfo> _chunkPartInfos;
            private int _parallelDownloadCount;
            private long _bpsTotalBytesRead;
            private long _bps;
            private long _appProgressSize;
            private long _previousProgressSize;
            private IProgress<ProgressInfo> _downloadProgressListener;
            private IProgress<EventInfo> _downloadEventListener;
            private DownloadIdentity _downloadIdentity;
            /// <summary>
            /// A single boolean, so whatever it guards can happen at most once until it is reset.
            /// </summary>
            private bool _biHalfProgressSent;

            /// <summary>
            /// The base info goes to the constructor, and each remaining argument is assigned to
            /// the property of the same name in the object initializer. Nothing is validated here:
            /// null lists, a null JsonObject or a zero or negative parallel count pass straight
            /// through.
            /// </summary>
            public static FileChunkingDownloadInfo CreateDownloadInfo(DownloadInfo downloadInfo,
                                                                      List<FileItem> fileItems,
                                                                      List<string> cdnV2Targets,
                                                                      long originalSize,
                                                                      JsonObject updateV3JsonObject,
                                                                      int parallelDownloadCount,
                                                                      DownloadBiInfo downloadBiInfo)
            {
                return new FileChunkingDownloadInfo(downloadInfo)
                {
                    OriginalSize = originalSize,
                    FileItems = fileItems,
                    CdnV2Targets = cdnV2Targets,
                    UpdateV3JsonObject = updateV3JsonObject,
                    ParallelDownloadCount = parallelDownloadCount,
                    DownloadBiInfo = downloadBiInfo
                };
            }
        }
    }
}
