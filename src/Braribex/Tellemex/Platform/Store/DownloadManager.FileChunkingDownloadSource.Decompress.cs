/*
 * Downloads the zip archives of a chunked download and unpacks them into the destination folder,
 * reporting progress and analytics events as it goes. DownloadAndDecompress reuses a zip already
 * on disk whose size and hash match, otherwise fetches it through WebService, then extracts the
 * files that lie wholly inside that one chunk. DecompressChunksToFile handles a file spread over a
 * range of chunks by appending its entry from each zip, in order, into one output file and
 * hash-checking the result. Every byte count flows through SetDownloadProgress, which updates
 * shared counters under a lock and forwards them to the progress listener. A static semaphore
 * throttles DecompressZipToFiles across all instances.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Util;

using DownloadBiEvent = Braribex.Tellemex.Platform.Store.DownloadManager.DownloadBiEvent;
using DownloadConfig = Braribex.Tellemex.Platform.Store.DownloadManager.DownloadConfig;
using DownloadStatus = Braribex.Tellemex.Platform.Store.DownloadManager.DownloadStatus;

namespace Braribex.Tellemex.Platform.Store
{
    partial class DownloadManager
    {
        #region FileChunking
        public partial class FileChunkingDownloadSource :
            IDownloadSource
        {
            /// <summary>
            /// Buffer size from configuration; it is cast to int at each use when handed to the
            /// CopyTo extension.
            /// </summary>
            private static readonly long DownloadBufferSizeInBytes =
                DownloadConfig.GetDownloadPlainHttpBufferSizeInBytes();

            /// <summary>
            /// Seconds that must pass on _bpsStopwatch before SetDownloadProgress starts computing
            /// _bps; before that, _bps keeps whatever value it already had.
            /// </summary>
            private static readonly int DownloadBpsWarmUpInSec =
                DownloadConfig.GetDownloadPlainHttpBpsWarmUpInSec();

            /// <summary>
            /// Pause after each extracted entry or appended zip; it is applied with
            /// SpinWait.SpinUntil on a predicate that is always false, so the full interval elapses
            /// and the calling thread is held for it.
            /// </summary>
            private static readonly int DownloadPerFileDecompressSleepIntervalMs =
                DownloadConfig.GetStoreDownloadPerFileDecompressSleepIntervalMs();

            /// <summary>
            /// Passed to the CopyTo extension together with the buffer size for every copy in this
            /// file.
            /// </summary>
            private static readonly int DownloadPerBufferDecompressSleepIntervalMs =
                DownloadConfig.GetStoreDownloadPerBufferDecompressSleepIntervalMs();

            private static readonly int UnzipParallelCount =
                DownloadConfig.GetUnzipParallelCount();

            private static readonly int MergeParallelCount =
                DownloadConfig.GetMergeParallelCount();

            private static readonly int DownloadPerFileHashCheckSleepIntervalMs =
                DownloadConfig.GetStoreDownloadPerFileHashCheckSleepIntervalMs();

            private static readonly int DownloadHashCheckParallelCount =
                DownloadConfig.GetStoreDownloadHashCheckParallelCount();

            /// <summary>
            /// Static, so one semaphore is shared by every instance in the process and caps
            /// concurrent DecompressZipToFiles calls at UnzipParallelCount. A negative configured
            /// count makes the SemaphoreSlim constructor throw during type initialization.
            /// </summary>
            private static readonly SemaphoreSlim UnzipSemaphoreSlim =
                new SemaphoreSlim(UnzipParallelCount);

            /// <summary>
            /// Its elapsed time is the denominator for _bps and for the half-progress speed, and it
            /// is the Duration of every event built by ReportBiEvent.
            /// </summary>
            private readonly Stopwatch _bpsStopwatch = new Stopwatch();

            /// <summary>
            /// Guards _appProgressSize, _bpsTotalBytesRead and _bps so increments coming from
            /// several download and decompression tasks are not lost.
            /// </summary>
            private readonly object _appProgressLock = new object();

            /// <summary>
            /// Ensures one chunk zip is on disk, then extracts the single-chunk files it holds. A
            /// download failure is returned unchanged. Success is returned both after extraction
            /// and when the zip holds only pieces of multi-chunk files.
            /// </summary>
            private async Task<OperationResult<DownloadBiInfo>> DownloadAndDecompress
            (
                ChunkPartInfo chunkPartInfo,
                CancellationTokenSource innerCancellationTokenSource,
                CancellationToken combinedCancellationToken
            )
            {
                // The chunk Id serves as the zip's relative path, so the zip lands at
                // _zipDestFolder/Id.
                FileItem fileItem = new FileItem
                {
                    RelPath = chunkPartInfo.Id,
                    Hash = chunkPartInfo.Hash,
                    Size = chunkPartInfo.Size,
                    Url = chunkPartInfo.UrlPath,
                    HashAlgorithm = chunkPartInfo.HashAlgorithm,
                };
                var zipPath = Path.Combine(_zipDestFolder, fileItem.RelPath);
                // A zip left by an earlier run is accepted only if its size and hash both match,
                // which lets a resumed download skip fetching it again.
                OperationResult fileCheckResult = await Utils.IsFileFullyDownloadedAsync(
                    zipPath,
                    fileItem.Size,
                    fileItem.Hash,
                    fileItem.HashAlgorithm,
                    combinedCancellationToken).ConfigureAwait(false);
                if (!fileCheckResult.Success)
                {
                    // Times only this file's transfer. For example, 10,485,760 bytes in 2 s gives
                    // BytesPerSecond 5,242,880.
                    Stopwatch stopwatch = new Stopwatch();
                    stopwatch.Start();
                    // SetDownloadProgress and ReportBiEvent are passed as callbacks, so bytes
                    // counted during the transfer feed the same shared counters as decompression.
                    OperationResult<DownloadBiInfo> result = await WebService.DownloadFile(
                        fileItem,
                        _zipDestFolder,
                        _downloadInfo.CdnV2Targets,
                        SetDownloadProgress,
                        ReportBiEvent,
                        innerCancellationTokenSource,
                        combinedCancellationToken).ConfigureAwait(false);
                    if (!result.Success)
                    {
                        return result;
                    }
                    // Copies the base event data and overrides the per-file fields. ProgressSize
                    // is a snapshot of _appProgressSize read outside the lock.
                    var downloadBiInfo = new DownloadBiInfo(_downloadInfo.DownloadBiInfo)
                    {
                        DownloadBiEvent = DownloadBiEvent.DownloadStatusDownload,
                        Duration = stopwatch.ElapsedMilliseconds,
                        BytesPerSecond = fileItem.Size / stopwatch.Elapsed.TotalSeconds,
                        Url = result.RetValue?.Url,
                        FileSize = fileItem.Size,
                        ProgressSize = _appProgressSize,
                    };
                    _downloadEventListener?.Report(new EventInfo(
                        null,
                        _downloadIdentity,
                        DownloadEvent.DownloadBiEvent,
                        null,
                        Utils.GetSerializedBiExtras(downloadBiInfo)));
                    // Sends the half-way event at most once per instance, and only when no earlier
                    // progress was carried over. For example, with OriginalSize 200 MB, reaching
                    // 100 MB gives a ratio of 0.5 and triggers it.
                    if (!_biHalfProgressSent &&
                        _previousProgressSize == 0 &&// completely new one
                        (double) _appProgressSize / _downloadInfo.OriginalSize >= 0.5)
                    {
                        _biHalfProgressSent = true;
                        var biHalfProgressSentBiInfo = new DownloadBiInfo(_downloadInfo.DownloadBiInfo)
                        {
                            DownloadBiEvent = DownloadBiEvent.DownloadStatus,
                            ProgressSize = _appProgressSize,
                            Duration = _bpsStopwatch.ElapsedMilliseconds,
                            BytesPerSecond = _appProgressSize / (_bpsStopwatch.ElapsedMilliseconds / 1000d),
                        };
                        _downloadEventListener?.Report(new EventInfo(
                            null,
                            _downloadIdentity,
                            DownloadEvent.DownloadBiEvent,
                            null,
                            Utils.GetSerializedBiExtras(biHalfProgressSentBiInfo)));
                    }
                }
                else
                {
                    // Skip path: the whole zip size is counted as progress with updateBps false,
                    // so bytes not transferred now do not inflate the measured speed.
                    Logger.GetInstance(typeof(FileChunkingDownloadSource)).Info(
                        "Skip downloaded zip: " + Path.Combine(_zipDestFolder, fileItem.RelPath),
                        nameof(DownloadAndDecompress));
                    SetDownloadProgress(fileItem.Size, false, true);
                }

                // TrimEnd treats DotZip as a set of characters and strips any trailing run of
                // them, not the exact suffix. The remainder must parse as an int; otherwise
                // int.Parse throws and the exception leaves this method.
                var chunkNumber = int.Parse(chunkPartInfo.Id.TrimEnd(DownloadConfig.DotZip.ToCharArray()));
                // Picks only files that begin and end in this chunk. Files that span several
                // chunks are rebuilt by DecompressChunksToFile.
                var chunks = _chunkFileDotJsonInfos
                    .Where(chunk => chunk.BeginChunk == chunkNumber && chunk.EndChunk == chunkNumber)
                    .ToList();
                if(chunks.Count == 0)
                {
                    return DownloadStatus.Success;
                }

                // Runs under UnzipSemaphoreSlim, so this call may wait for a free slot before
                // extracting.
                var decompressResult = await DecompressZipToFiles(
                    zipPath,
                    chunks,
                    _downloadInfo.FolderPath,
                    combinedCancellationToken).ConfigureAwait(false);
                if (!decompressResult.Success)
                {
                    // A failed extraction is reported as an event and converted to the download
                    // result type, keeping its status and exception.
                    ReportBiErrorEvent(decompressResult);
                    return new OperationResult<DownloadBiInfo>(decompressResult);
                }
                // Counts the uncompressed sizes scaled by (1 - _zipCompressionRate). For example,
                // 100 MB of files at a rate of 0.3 adds 70 MB.
                SetDownloadProgress(
                    (long) (chunks.Sum(chunk => chunk.Size) * (1d - _zipCompressionRate)),
                    true,
                    true);
                return DownloadStatus.Success;
            }


            /// <summary>
            /// Rebuilds one file spread across chunks BeginChunk..EndChunk by concatenating its
            /// entry from each chunk zip. A real failure cancels the shared inner token source.
            /// </summary>
            private async Task<OperationResult> DecompressChunksToFile(
                ChunkFileDotJsonInfo chunkFileDotJsonInfo,
                CancellationTokenSource innerCancellationTokenSource,
                CancellationToken combinedCancellationToken)
            {
                //Fail fast
                if (combinedCancellationToken.IsCancellationRequested)
                {
                    return DownloadStatus.Cancel;
                }

                Logger.GetInstance(typeof(FileChunkingDownloadSource)).Info(
                    $"{chunkFileDotJsonInfo.Path} [{chunkFileDotJsonInfo.BeginChunk}-{chunkFileDotJsonInfo.EndChunk}] started.",
                    nameof(DecompressChunksToFile));

                var startedTime = DateTime.UtcNow;

                var zipPaths = new List<string>();
                // Inclusive range in ascending order, which is also the order the pieces are
                // appended. For example, Begin 3 and End 5 give three paths built from 3, 4 and 5
                // followed by DotZip.
                for (var i = chunkFileDotJsonInfo.BeginChunk; i <= chunkFileDotJsonInfo.EndChunk; ++i)
                {
                    zipPaths.Add(Path.Combine(_zipDestFolder, $"{i}{DownloadConfig.DotZip}"));
                }

                // Each reported value is added as an increment, scaled by the same compression
                // factor used in DownloadAndDecompress so the two paths count progress alike.
                var progress = new SynchronousProgress<long>(value =>
                {
                    SetDownloadProgress((long) (value * (1d - _zipCompressionRate)), true, true);
                });
                var result = await DecompressZipsToFile(
                    zipPaths,
                    chunkFileDotJsonInfo,
                    _downloadInfo.FolderPath,
                    combinedCancellationToken,
                    progress).ConfigureAwait(false);
                // A failure that is not a cancellation cancels innerCancellationTokenSource,
                // stopping other work that shares it. A cancellation is not reported as an error
                // event.
                if (!result.Success && !result.Cancel)
                {
                    innerCancellationTokenSource.Cancel();
                    ReportBiErrorEvent(result);
                }

                if(result.Success)
                {
                    Logger.GetInstance(typeof(FileChunkingDownloadSource)).Info(
                        $"{chunkFileDotJsonInfo.Path} [{chunkFileDotJsonInfo.BeginChunk}-{chunkFileDotJsonInfo.EndChunk}] decompressed ({DateTime.UtcNow.Subtract(startedTime).TotalMilliseconds} ms)",
                        nameof(DecompressChunksToFile));
                }
                return result;
            }

            /// <summary>
            /// Extracts each listed file from one zip and hash-checks it right after writing. The
            /// first failure stops the loop, and files already extracted stay on disk.
            /// </summary>
            private static async Task<OperationResult> DecompressZipToFiles(
                string zipPath,
                List<ChunkFileDotJsonInfo> chunkFileDotJsonInfos,
                string destFolderPath,
                CancellationToken cancellationToken)
            {
                // Waits without a cancellation token, so a cancelled caller still waits for a slot
                // and only then returns Cancel. Acquiring before the try ensures the finally
                // releases only a slot that was actually taken.
                await UnzipSemaphoreSlim.WaitAsync().ConfigureAwait(false);
                try
                {
                    //Fail fast
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return DownloadStatus.Cancel;
                    }
                    Logger.GetInstance(typeof(FileChunkingDownloadSource)).Info(
                        $"Decompress {zipPath} started.",
                        nameof(DecompressZipToFiles));

                    using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Read))
                    {
                        // Confirms every expected file has a matching entry before writing
                        // anything, so a zip missing an entry produces InternalError with no
                        // partial output.
                        if (!chunkFileDotJsonInfos.All(chunk => zip.Entries.Any(entry => Utils.IsChunkFileNameMatched(chunk.Path, entry.FullName))))
                        {
                            Logger.GetInstance(typeof(FileChunkingDownloadSource)).Error(
                                "zipPath: " + zipPath + " has missing files.",
                                nameof(DecompressZipToFiles));
                            return new OperationResult(DownloadStatus.InternalError, new Exception("zipPath: " + zipPath + " has missing files."));
                        }
                        foreach (ZipArchiveEntry entry in zip.Entries)
                        {
                            // Entries that match no listed file are skipped. Matching is done by
                            // Utils.IsChunkFileNameMatched, not by plain name equality.
                            var chunkFileDotJsonInfo = chunkFileDotJsonInfos.FirstOrDefault(chunk => Utils.IsChunkFileNameMatched(chunk.Path, entry.FullName));
                            if (!string.IsNullOrEmpty(chunkFileDotJsonInfo?.Path))
                            {
                                var destFilePath = Path.Combine(destFolderPath, chunkFileDotJsonInfo.Path);
                                Directory.CreateDirectory(Path.GetDirectoryName(destFilePath));
                                // File.Create truncates any existing file at this path, so a
                                // re-run overwrites earlier output.
                                using (var stream = File.Create(destFilePath))
                                using (var zipStream = entry.Open())
                                {
                                    zipStream.CopyTo(
                                        stream,
                                        cancellationToken,
                                        DownloadPerBufferDecompressSleepIntervalMs,
                                        (int) DownloadBufferSizeInBytes);
                                }
                                //  hash check
                                OperationResult result = await Utils.IsFileFullyDownloadedAsync(
                                    destFilePath,
                                    chunkFileDotJsonInfo.Size,
                                    chunkFileDotJsonInfo.Hash,
                                    chunkFileDotJsonInfo.HashAlgorithm,
                                    cancellationToken).ConfigureAwait(false);
                                if (!result.Success)
                                {
                                    return result;
                                }
                                SpinWait.SpinUntil(
                                    () => false,
                                    DownloadPerFileDecompressSleepIntervalMs);
                            }
                        }
                    }
                    Logger.GetInstance(typeof(FileChunkingDownloadSource)).Info(
                        $"Decompress {zipPath} completed.",
                        nameof(DecompressZipToFiles));
                    return DownloadStatus.Success;
                }
                catch (Exception e)
                {
                    // Any exception raised after cancellation is requested is reported as Cancel
                    // rather than InternalError.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        Logger.GetInstance(typeof(FileChunkingDownloadSource)).Error(
                            "Canceled zipPath: " + zipPath,
                            nameof(DecompressZipToFiles));
                        return DownloadStatus.Cancel;
                    }
                    Logger.GetInstance(typeof(FileChunkingDownloadSource)).Error(
                        $"Exception zipPath: {zipPath} Exception: {e}.",
                        nameof(DecompressZipToFiles));
                    return new OperationResult(DownloadStatus.InternalError, e);
                }
                finally
                {
                    UnzipSemaphoreSlim.Release();
                }
            }

            /// <summary>
            /// Appends the file's entry from each zip in list order into a single output file, then
            /// checks its size and hash. Unlike DecompressZipToFiles, it does not take
            /// UnzipSemaphoreSlim.
            /// </summary>
            public static async Task<OperationResult> DecompressZipsToFile(
                List<string> zipPaths,
                ChunkFileDotJsonInfo chunkFileDotJsonInfo,
                string destFolderPath,
                CancellationToken cancellationToken,
                IProgress<long> progress)
            {
                //Fail fast
                if (cancellationToken.IsCancellationRequested)
                {
                    return DownloadStatus.Cancel;
                }

                try
                {
                    var destFilePath = Path.Combine(destFolderPath, chunkFileDotJsonInfo.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(destFilePath));
                    // The output is opened once and truncated, then each zip's entry is appended.
                    // If an entry is missing partway through, the method returns with a partial
                    // file left on disk.
                    using (var stream = File.Create(destFilePath))
                    {
                        foreach (var zipPath in zipPaths)
                        {
                            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Read))
                            {
                                ZipArchiveEntry chunkEntry =
                                    zip.Entries.FirstOrDefault(
                                        entry => Utils.IsChunkFileNameMatched(chunkFileDotJsonInfo.Path, entry.FullName));
                                if (chunkEntry == null)
                                {
                                    Logger.GetInstance(typeof(FileChunkingDownloadSource)).Error(
                                        "zipPath: " + zipPath + " has missing file: " + chunkFileDotJsonInfo.Path,
                                        nameof(DecompressZipsToFile));
                                    return new OperationResult(DownloadStatus.InternalError, new Exception("zipPath: " + zipPath + " has missing file: " + chunkFileDotJsonInfo.Path));
                                }
                                using (var zipStream = chunkEntry.Open())
                                {
                                    // Per-buffer progress goes to the caller's IProgress, which in
                                    // DecompressChunksToFile feeds SetDownloadProgress
                                    // synchronously.
                                    zipStream.CopyTo(
                                        stream,
                                        progress,
                                        cancellationToken,
                                        DownloadPerBufferDecompressSleepIntervalMs,
                                        (int)DownloadBufferSizeInBytes);
                                }
                                SpinWait.SpinUntil(
                                    () => false,
                                    DownloadPerFileDecompressSleepIntervalMs);
                            }
                        }
                    }
                    // Runs after the output stream is disposed, so the hash covers the complete
                    // concatenated file. Its result is the method's result.
                    return await Utils.IsFileFullyDownloadedAsync(
                        destFilePath,
                        chunkFileDotJsonInfo.Size,
                        chunkFileDotJsonInfo.Hash,
                        chunkFileDotJsonInfo.HashAlgorithm,
                        cancellationToken).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // Exceptions after cancellation map to Cancel. Any other exception becomes
                    // InternalError carrying it.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        Logger.GetInstance(typeof(FileChunkingDownloadSource)).Error(
                            "Canceled Path: " + chunkFileDotJsonInfo.Path,
                            nameof(DecompressZipsToFile));
                        return DownloadStatus.Cancel;
                    }
                    Logger.GetInstance(typeof(FileChunkingDownloadSource)).Error(
                        $"Exception. Path: {chunkFileDotJsonInfo.Path} Exception: {e}.",
                        nameof(DecompressZipsToFile));
                    return new OperationResult(DownloadStatus.InternalError, e);
                }
            }

            /// <summary>
            /// Adds an increment to the app progress and, when updateBps is set, to the speed
            /// counter. For example, 52,428,800 bytes over 10 s with a 5 s warm-up gives _bps
            /// 5,242,880.
            /// </summary>
            private void SetDownloadProgress(
                long increaseInBytes,
                bool updateBps,
                bool reportProgress)
            {
                lock (_appProgressLock)
                {
                    _appProgressSize += increaseInBytes;

                    if (updateBps)
                    {
                        _bpsTotalBytesRead += increaseInBytes;
                        if (_bpsStopwatch.Elapsed.TotalSeconds >= DownloadBpsWarmUpInSec)
                        {
                            _bps = (long)(_bpsTotalBytesRead / _bpsStopwatch.Elapsed.TotalSeconds);
                        }
                    }
                }
                // The report reads _appProgressSize and _bps after the lock is released, so it may
                // already include increments made by other threads.
                if (reportProgress)
                {
                    _downloadProgressListener?.Report(new ProgressInfo(
                        null,
                        _appProgressSize,
                        0,
                        _bps));
                }
            }

            /// <summary>
            /// Builds an error event carrying the status and the exception text, or "" when there
            /// is no exception. ReportBiEvent then merges it into the base event data.
            /// </summary>
            private void ReportBiErrorEvent(OperationResult operationResult)
            {
                var downloadBiInfo = new DownloadBiInfo(DownloadBiEvent.DownloadProgressErrorContinued)
                {
                    ErrorCode = operationResult.Status,
                    CallStack = operationResult.Exception?.ToString() ?? "",
                };
                ReportBiEvent(downloadBiInfo);
            }

            private void ReportBiEvent(DownloadBiInfo downloadBiInfo)
            {
                // With no base event data, nothing is reported.
                if (_downloadInfo?.DownloadBiInfo == null)
                {
                    return;
                }
                // Starts from the base data, takes the per-event fields from the argument,
                // replaces null strings with "", and always uses the overall stopwatch for
                // Duration.
                var downloadBiInfoForReport = new DownloadBiInfo(_downloadInfo.DownloadBiInfo)
                {
                    DownloadBiEvent = downloadBiInfo.DownloadBiEvent,
                    ProgressSize = downloadBiInfo.ProgressSize,
                    Duration = _bpsStopwatch.ElapsedMilliseconds,
                    Url = downloadBiInfo.Url??"",
                    FileSize = downloadBiInfo.FileSize,
                    StatusCode = downloadBiInfo.StatusCode,
                    ErrorCode = downloadBiInfo.ErrorCode,
                    ServerResponse = downloadBiInfo.ServerResponse??"",
                    CallStack = downloadBiInfo.CallStack??"",
                };
                _downloadEventListener?.Report(new EventInfo(
                    null,
                    _downloadIdentity,
                    DownloadEvent.DownloadBiEvent,
                    null,
                    Utils.GetSerializedBiExtras(downloadBiInfoForReport)));
            }

            /// <summary>
            /// Download description for the chunked source. OriginalSize is the denominator for the
            /// half-way check, CdnV2Targets is passed to WebService.DownloadFile, and
            /// DownloadBiInfo is the base for every reported event.
            /// </summary>
            public class FileChunkingDownloadInfo : DownloadInfo
            {
                internal long OriginalSize { get; set; }
                internal List<FileItem> FileItems { get; set; }
                internal List<string> CdnV2Targets { get; set; }
                internal Braribex.Vita.Core.Json.JsonObject UpdateV3JsonObject { get; set; }
                internal int ParallelDownloadCount { get; set; }
                internal DownloadBiInfo DownloadBiInfo { get; set; }
                public FileChunkingDownloadInfo(DownloadInfo downloadInfo) : base(downloadInfo) { }
            }
        }
        #endregion FileChunking
    }
}
