/*
 * Runs one chunked download from start to finish. The call's listeners and token are kept in
 * instance fields. Files already present locally, or copyable from a sibling folder, are marked as
 * downloaded, and a file index, fetched and unzipped if missing, decides which zip chunks are
 * still needed. Those chunks are downloaded and decompressed in parallel while a timer reports
 * progress. Files spanning several chunks are then merged in a second parallel pass, permissions
 * are adjusted and the zip folder is removed; most failing stages return their result early.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// DownloadManager class.
    /// </summary>
    internal abstract partial class DownloadManager
    {
        /// <inheritdoc />
        /// <summary>
        /// FileChunkingDownloadSource class.
        /// Implements the <see cref="T:Braribex.Tellemex.Platform.Store.DownloadManager.IDownloadSource" />.
        /// </summary>
        /// <seealso cref="T:Braribex.Tellemex.Platform.Store.DownloadManager.IDownloadSource" />
        public partial class FileChunkingDownloadSource : IDownloadSource
        {
            /// <summary>
            /// Bare DownloadStatus values returned below convert implicitly to
            /// OperationResult&lt;DownloadBiInfo&gt;. A cancel seen between stages returns
            /// DownloadStatus.Cancel without a BI error event.
            /// </summary>
            public async Task<OperationResult<DownloadBiInfo>> StartAsync(DownloadInfo downloadInfo,
                IProgress<ProgressInfo> downloadProgressListener, IProgress<EventInfo> downloadEventListener,
                CancellationToken outerCancellationToken)
            {
                // Reset on each start so the progress read later by the status timer and by the
                // failure path counts only this call.
                _appProgressSize = 0;
                // The as-cast yields null both for a null argument and for any other DownloadInfo
                // subtype; either case ends as InternalError.
                _downloadInfo = downloadInfo as FileChunkingDownloadInfo;
                if (_downloadInfo == null)
                {
                    Logger.GetInstance(typeof(FileChunkingDownloadSource)).Error(
                        "Error when casting input DownloadInfo to FileChunkingDownloadInfo.", "StartAsync");
                    ReportBiErrorEvent(DownloadStatus.InternalError);
                    return DownloadStatus.InternalError;
                }

                // Kept in fields rather than passed on, because the timer handler, the progress
                // lambdas and the parallel workers started later read them from here.
                _outerCancellationToken = outerCancellationToken;
                _downloadProgressListener = downloadProgressListener;
                _downloadEventListener = downloadEventListener;
                // This identity tags every event reported during this run.
                _downloadIdentity = new DownloadIdentity(_downloadInfo.AppId, _downloadInfo.Version,
                    _downloadInfo.Branch, typeof(FileChunkingDownloadSource).FullName);
                // Caps how many chunks the parallel download pass below processes at once.
                _parallelDownloadCount = _downloadInfo.ParallelDownloadCount;

                Logger.GetInstance(typeof(FileChunkingDownloadSource)).Info(
                    $"Download started. AppId: {_downloadInfo.AppId} Version: {_downloadInfo.Version} " +
                    $"Branch: {_downloadInfo.Branch} ",
                    "StartAsync");

                Logger.GetInstance(typeof(FileChunkingDownloadSource)).Info(
                    "Download config: " +
                    $"DownloadBufferSizeInBytes: {DownloadBufferSizeInBytes} " +
                    $"DownloadBpsWarmUpInSec: {DownloadBpsWarmUpInSec} " +
                    $"DownloadPerFileDecompressSleepIntervalMs: {DownloadPerFileDecompressSleepIntervalMs} " +
                    $"DownloadPerBufferDecompressSleepIntervalMs: {DownloadPerBufferDecompressSleepIntervalMs} " +
                    $"UnzipParallelCount: {UnzipParallelCount} " +
                    $"DownloadParallelCount: {_parallelDownloadCount} " +
                    $"MergeParallelCount: {MergeParallelCount} " +
                    $"DownloadPerFileHashCheckSleepIntervalMs: {DownloadPerFileHashCheckSleepIntervalMs} " +
                    $"DownloadHashCheckParallelCount: {DownloadHashCheckParallelCount}",
                    "StartAsync");

                // Both "started" and "verify started" are announced before any local scanning
                // begins.
                _downloadEventListener?.Report(new EventInfo(null, _downloadIdentity,
                    DownloadEvent.PartialDownloadStarted));
                _downloadEventListener?.Report(new EventInfo(null, _downloadIdentity,
                    DownloadEvent.PartialDownloadVerifyStarted));

                // compare local and server files
                Logger.GetInstance(typeof(FileChunkingDownloadSource)).Info("Scan downloaded files.", "StartAsync");
                // Both the sibling pass and the chunk filter below rely on the IsDownloaded flags
                // of FileItems after this call. Each file name it reports is forwarded as a verify
                // extra-info event.
                var scanAppContentResult = await Utils.UpdateFileItemsDownloadStatus(_downloadInfo.FileItems,
                        _downloadInfo.FolderPath,
                        new Progress<string>(fileName =>
                        {
                            _downloadEventListener?.Report(new EventInfo(null, _downloadIdentity,
                                DownloadEvent.PartialDownloadVerifyExtraInfo, null, fileName));
                        }), _outerCancellationToken)
                    .ConfigureAwait(false);
                // The scan's own result is wrapped and returned, after a BI error event is
                // reported for it.
                if (!scanAppContentResult.Success)
                {
                    ReportBiErrorEvent(scanAppContentResult);
                    return new OperationResult<DownloadBiInfo>(scanAppContentResult);
                }

                // check sibling folder
                Logger.GetInstance(typeof(FileChunkingDownloadSource)).Info(
                    "Scan sibling folder: " + _downloadInfo.SiblingFolderPath, "StartAsync");
                // The sibling copy step is skipped entirely when no sibling path is set, whether
                // it is null or empty.
                if (!string.IsNullOrEmpty(_downloadInfo.SiblingFolderPath))
                {
                    var siblingFileItems =
                        Utils.GetSnapshotFileItems(_downloadInfo.SiblingFolderPath, _downloadInfo.AppId);
                    Logger.GetInstance(typeof(FileChunkingDownloadSource)).Info(
                        $"collected snapshot fileitem size: {siblingFileItems.Count}", "StartAsync");
                    foreach (var fileItem in _downloadInfo.FileItems.ToList())
                    {
                        // Cancellation is checked once per file, so a long list stops at the next
                        // file boundary.
                        if (_outerCancellationToken.IsCancellationRequested)
                        {
                            return DownloadStatus.Cancel;
                        }

                        // Files already found complete by the scan are not copied again.
                        if (fileItem.IsDownloaded)
                        {
                            continue;
                        }

                        var time = System.DateTime.UtcNow;
                        // FirstOrDefault gives null when the sibling snapshot has no entry with
                        // the same RelPath; that null is still passed to the copy call.
                        var siblingFileItem = siblingFileItems.FirstOrDefault(fi => fi.RelPath == fileItem.RelPath);
                        var copyResult = await Utils.CopyFileFromSiblingAsync(_downloadInfo.SiblingFolderPath,
                                _downloadInfo.SiblingDownloadEpoch,
                                fileItem, _downloadInfo.FolderPath, siblingFileItem,
                                new Progress<string>(fileName =>
                                {
                                    _downloadEventListener?.Report(new EventInfo(null, _downloadIdentity,
                                        DownloadEvent.PartialDownloadVerifyExtraInfo, null, fileName));
                                }), _outerCancellationToken)
                            .ConfigureAwait(false);
                        // Cancel is tested before Success, so cancellation ends the whole download
                        // while any other copy failure only skips this file.
                        if (copyResult.Cancel)
                        {
                            return DownloadStatus.Cancel;
                        }

                        if (!copyResult.Success)
                        {
                            // A failed copy leaves IsDownloaded false, so the file stays in the
                            // chunk filter below and is fetched from chunks instead.
                            continue;
                        }

                        // Marking the file here makes the chunk filter drop it, so its chunks are
                        // requested only if another file still needs them.
                        fileItem.IsDownloaded = true;
                        Logger.GetInstance(typeof(FileChunkingDownloadSource)).Info(
                            $"File copied from sibling: {Path.Combine(_downloadInfo.FolderPath, fileItem.RelPath)} " +
                            $"Size: {fileItem.Size} " +
                            $"Time: {(DateTime.UtcNow - time).TotalMilliseconds} ms",
                            "StartAsync");
                    }
                }

                // create zip dest folder
                _zipDestFolder = Path.Combine(_downloadInfo.FolderPath, DownloadConfig.ZipDestRelFolder);
                // Downloaded archives are stored in this folder; it is deleted recursively once
                // every stage has succeeded.
                Utils.CreateDirectoryIfNecessary(_zipDestFolder);

                // read chunk parts from update v3 response
                var getChunkPartsResult = Utils.GetChunkPartsFromUpdateV3(_downloadInfo.UpdateV3JsonObject);
                if (!getChunkPartsResult.Success)
                {
                    ReportBiErrorEvent(getChunkPartsResult);
                    return new OperationResult<DownloadBiInfo>(getChunkPartsResult);
                }

                _chunkPartInfos = getChunkPartsResult.RetValue;

                // The rate is total compressed chunk bytes over original size, e.g. chunks summing
                // 400 MB for a 1000 MB original give 0.4. With OriginalSize 0 the double division
                // yields Infinity, or NaN when the chunks also sum to 0.
                _zipCompressionRate = (double)_chunkPartInfos.Sum(c => c.Size) / _downloadInfo.OriginalSize;
                Logger.GetInstance(typeof(FileChunkingDownloadSource)).Info(
                    $"Zip compression rate: {_zipCompressionRate}", "StartAsync");

                // get .file.json file item from update v3 response
                var getFileDotJsonResult = Utils.GetFileDotJsonFileItemFromUpdateV3(_downloadInfo.UpdateV3JsonObject);
                if (!getFileDotJsonResult.Success)
                {
                    ReportBiErrorEvent(getFileDotJsonResult);
                    return new OperationResult<DownloadBiInfo>(getFileDotJsonResult);
                }

                // GetFileNameWithoutExtension drops the directory as well as the last extension,
                // so a RelPath of "a/index.zip" maps to FolderPath/index.
                var fileDotJsonPath = Path.Combine(_downloadInfo.FolderPath,
                    Path.GetFileNameWithoutExtension(getFileDotJsonResult.RetValue.RelPath));

                // The index archive is fetched and unpacked only when the unpacked file fails the
                // size and hash check. Otherwise the local copy is reused.
                if (!(await Utils.IsFileFullyDownloadedAsync(fileDotJsonPath,
                        getFileDotJsonResult.RetValue.Size,
                        getFileDotJsonResult.RetValue.Hash, getFileDotJsonResult.RetValue.HashAlgorithm,
                        _outerCancellationToken).ConfigureAwait(false)).Success)
                {
                    // The stopwatch covers only the index download, which feeds the duration and
                    // speed reported in the BI event below.
                    var stopwatch = new System.Diagnostics.Stopwatch();
                    stopwatch.Start();
                    // The empty progress callback means this file adds nothing to progress. A
                    // fresh token source is passed, so only the caller's token can cancel this
                    // download.
                    var downloadFileDotJsonResult = await WebService.DownloadFile(getFileDotJsonResult.RetValue,
                            Path.Combine(_downloadInfo.FolderPath, DownloadConfig.ZipDestRelFolder),
                            _downloadInfo.CdnV2Targets,
                            (x, y, z) => { },
                            ReportBiEvent,
                            new CancellationTokenSource(), _outerCancellationToken)
                        .ConfigureAwait(false);
                    // The download result is returned as is; unlike most other stages, no BI error
                    // event is reported here.
                    if (!downloadFileDotJsonResult.Success)
                    {
                        return downloadFileDotJsonResult;
                    }

                    // Speed is file size over elapsed seconds, e.g. 2,000,000 bytes in 0.5 s give
                    // 4,000,000 bytes per second.
                    var downloadBiInfo = new DownloadBiInfo(_downloadInfo.DownloadBiInfo)
                    {
                        DownloadBiEvent = DownloadBiEvent.DownloadStatusDownload,
                        Duration = stopwatch.ElapsedMilliseconds,
                        BytesPerSecond = getFileDotJsonResult.RetValue.Size / stopwatch.Elapsed.TotalSeconds,
                        Url = downloadFileDotJsonResult.RetValue?.Url,
                        FileSize = getFileDotJsonResult.RetValue.Size
                    };
                    _downloadEventListener?.Report(new EventInfo(null, _downloadIdentity,
                        DownloadEvent.DownloadBiEvent, null,
                        Utils.GetSerializedBiExtras(downloadBiInfo)));

                    // The archive is read from the zip folder under its full RelPath and unpacked
                    // into FolderPath itself, overwriting existing files.
                    using (var archive = ZipFile.OpenRead(Path.Combine(_downloadInfo.FolderPath,
                        DownloadConfig.ZipDestRelFolder,
                        getFileDotJsonResult.RetValue.RelPath)))
                    {
                        archive.ExtractToDirectory(_downloadInfo.FolderPath, true);
                    }

                    // The archive must have produced the file derived above; if not, its content
                    // does not match what the response described.
                    if (!File.Exists(fileDotJsonPath))
                    {
                        ReportBiErrorEvent(DownloadStatus.ServerResponseError);
                        return DownloadStatus.ServerResponseError;
                    }
                }

                // Each entry names a file Path and the inclusive range of chunk numbers,
                // BeginChunk to EndChunk, that hold it.
                var chunkFileDotJsonInfosResult = Utils.GetChunkFileDotJsonInfosFrom(fileDotJsonPath);
                if (!chunkFileDotJsonInfosResult.Success)
                {
                    ReportBiErrorEvent(chunkFileDotJsonInfosResult);
                    return new OperationResult<DownloadBiInfo>(chunkFileDotJsonInfosResult);
                }

                var chunkFileDotJsonInfos = chunkFileDotJsonInfosResult.RetValue;

                // remove already downloaded files from list
                var chunkParts = new HashSet<ChunkPartInfo>();
                // The loop walks a copy, so removing entries from the original list inside it does
                // not break the enumeration.
                foreach (var chunkFileDotJsonInfo in chunkFileDotJsonInfos.ToList())
                {
                    if (_outerCancellationToken.IsCancellationRequested)
                    {
                        return new OperationResult<DownloadBiInfo>(DownloadStatus.Cancel);
                    }

                    // Already downloaded files leave the list, so neither their chunks nor the
                    // later merge pass handle them.
                    if (_downloadInfo.FileItems.Any(file =>
                        file.RelPath == chunkFileDotJsonInfo.Path && file.IsDownloaded))
                    {
                        chunkFileDotJsonInfos.Remove(chunkFileDotJsonInfo);
                        continue;
                    }

                    // The range is inclusive, e.g. BeginChunk 3 and EndChunk 5 look up the ids
                    // "3", "4" and "5" each followed by DotZip.
                    for (var i = chunkFileDotJsonInfo.BeginChunk; i <= chunkFileDotJsonInfo.EndChunk; ++i)
                    {
                        var foundChunk = _chunkPartInfos.FirstOrDefault(chunk =>
                            chunk.Id == string.Format("{0}{1}", i, DownloadConfig.DotZip));
                        // A chunk named by the index but absent from the response means the two
                        // disagree, which ends the download as a server response error.
                        if (foundChunk == null)
                        {
                            Logger.GetInstance(typeof(FileChunkingDownloadSource)).Error(
                                $"File chunking download error when finding " +
                                $"{string.Format("{0}{1}", i, DownloadConfig.DotZip)} from " +
                                $"Update V3 response.", "StartAsync");
                            ReportBiErrorEvent(DownloadStatus.ServerResponseError);
                            return DownloadStatus.ServerResponseError;
                        }

                        chunkParts.Add(foundChunk);
                    }
                }

                // Except compares entries of the same _chunkPartInfos list, so it drops exactly
                // the chunk objects added to the set above.
                var skipChunks = _chunkPartInfos.Except(chunkParts).ToList();
                if (skipChunks.Count > 0)
                {
                    // Dividing by the compression rate turns skipped compressed bytes into an
                    // estimated uncompressed size, e.g. 40 MB at rate 0.4 give 100 MB.
                    var skipSize = skipChunks.Sum(c => c.Size) / _zipCompressionRate;
                    Logger.GetInstance(typeof(FileChunkingDownloadSource)).Info(
                        $"Skip following chunks : " +
                        $"[{string.Join(", ", skipChunks.Select(c => c.Id))}] = " +
                        $"{skipSize} bytes",
                        "StartAsync");
                    // The estimate is truncated to long before it is handed to
                    // SetDownloadProgress.
                    SetDownloadProgress((long)skipSize, false, true);
                }

                _downloadEventListener?.Report(new EventInfo(null, _downloadIdentity,
                    DownloadEvent.PartialDownloadVerifyCompleted));

                // The remaining index entries go into a thread-safe bag shared with the parallel
                // workers; the merge pass later selects its files from it.
                _chunkFileDotJsonInfos = new ConcurrentBag<ChunkFileDotJsonInfo>(chunkFileDotJsonInfos);
                var parallelDownloadAndDecompressResults =
                    new ConcurrentBag<Tuple<ChunkPartInfo, OperationResult<DownloadBiInfo>>>();
                // The inner source and the linked token are both handed to every worker. The
                // linked token is cancelled when either the caller's token or the inner source is
                // cancelled.
                var innerCancellationTokenSource = new CancellationTokenSource();
                var combinedCancellationToken = CancellationTokenSource
                    .CreateLinkedTokenSource(_outerCancellationToken, innerCancellationTokenSource.Token).Token;
                // Speed counters are cleared and the stopwatch started right before the workers
                // run; the timer's reported duration is read from this stopwatch.
                _bps = 0;
                _bpsTotalBytesRead = 0;
                _bpsStopwatch.Start();

                // The interval is 120000 ms, two minutes, which matches the 120 divisor used for
                // speed in the handler.
                var biStatusTimer = new System.Timers.Timer(120000);
                biStatusTimer.Elapsed += (sender, args) =>
                {
                    // Once the linked token is cancelled, the timer disables itself on its next
                    // tick and reports nothing more.
                    if (combinedCancellationToken.IsCancellationRequested)
                    {
                        biStatusTimer.Enabled = false;
                        return;
                    }

                    // Speed is the progress gained since the last tick over 120 s, e.g. going from
                    // 600 MB to 840 MB gives 2 MB/s; Math.Max turns a negative difference into 0.
                    var downloadBiInfo = new DownloadBiInfo(_downloadInfo.DownloadBiInfo)
                    {
                        DownloadBiEvent = DownloadBiEvent.DownloadStatus,
                        ProgressSize = _appProgressSize,
                        Duration = _bpsStopwatch.ElapsedMilliseconds,
                        BytesPerSecond = Math.Max(0, _appProgressSize - _previousProgressSize) / 120d
                    };
                    _downloadEventListener?.Report(new EventInfo(null, _downloadIdentity,
                        DownloadEvent.DownloadBiEvent, null,
                        Utils.GetSerializedBiExtras(downloadBiInfo)));
                    // Saves the baseline for the next tick's difference.
                    _previousProgressSize = _appProgressSize;
                };
                biStatusTimer.Enabled = true;

                // start download
                Logger.GetInstance(typeof(FileChunkingDownloadSource)).Info(
                    $"Parallel download {chunkParts.Count} chunks " +
                    $"with {_parallelDownloadCount} connections",
                    "StartAsync");
                // At most _parallelDownloadCount chunks run at once, and each chunk's result is
                // collected with its chunk into the bag.
                await Utils.ParallelForEachAsync(chunkParts,
                        chunkPartInfo =>
                        {
                            return DownloadAndDecompress(chunkPartInfo, innerCancellationTokenSource,
                                combinedCancellationToken);
                        },
                        (chunkPartInfo, result) =>
                        {
                            parallelDownloadAndDecompressResults.Add(
                                new Tuple<ChunkPartInfo, OperationResult<DownloadBiInfo>>(
                                    chunkPartInfo,
                                    result));
                        },
                        _parallelDownloadCount)
                    .ConfigureAwait(false);

                // The timer is stopped only after every download task has finished.
                biStatusTimer.Enabled = false;

                // A null or unsuccessful result sends the run down the cancel-or-error path.
                if (parallelDownloadAndDecompressResults.Any(result => result.Item2 == null || !result.Item2.Success))
                {
                    // When every non-successful result is a cancel, the run counts as cancelled
                    // rather than failed.
                    if (parallelDownloadAndDecompressResults.All(result =>
                        result.Item2 != null && (result.Item2.Success || result.Item2.Cancel)))
                    {
                        Logger.GetInstance(typeof(FileChunkingDownloadSource)).Info(
                            "Download cancelled. AppId: " + _downloadInfo.AppId,
                            "StartAsync");
                        _downloadEventListener?.Report(new EventInfo(null, _downloadIdentity,
                            DownloadEvent.PartialDownloadCancelled));
                        return DownloadStatus.Cancel;
                    }

                    // Returns the first real failure, or InternalError when no entry matches.
                    var failedResult =
                        parallelDownloadAndDecompressResults.FirstOrDefault(result =>
                            !result.Item2.Success && !result.Item2.Cancel)?.Item2 ?? DownloadStatus.InternalError;
                    // The failure's BI info receives the progress reached so far.
                    if (failedResult.RetValue != null)
                    {
                        failedResult.RetValue.ProgressSize = _appProgressSize;
                    }

                    Logger.GetInstance(typeof(FileChunkingDownloadSource)).Error(
                        $"Download error. AppId: {_downloadInfo.AppId} " +
                        $"Error: {failedResult.Status} Exception: {failedResult.Exception}",
                        "StartAsync");
                    // Unlike the merge pass below, no BI error event is reported before returning
                    // here.
                    return failedResult;
                }

                // merge cross chunk files
                _downloadEventListener?.Report(new EventInfo(null, _downloadIdentity,
                    DownloadEvent.PartialDownloadInstallStarted));
                // Only files whose first and last chunk differ go through DecompressChunksToFile,
                // and only after every chunk download has finished.
                var crossChunkFiles =
                    _chunkFileDotJsonInfos.Where(chunk => chunk.BeginChunk != chunk.EndChunk).ToList();
                Logger.GetInstance(typeof(FileChunkingDownloadSource)).Info(
                    $"Merge {crossChunkFiles.Count} cross chunks files " +
                    $"with {MergeParallelCount} parallel tasks " +
                    $"total {crossChunkFiles.Sum(c => c.Size)} bytes.",
                    "StartAsync");

                var parallelDecompressRemainingResults =
                    new ConcurrentBag<Tuple<ChunkFileDotJsonInfo, OperationResult>>();
                // The merge pass reuses the same inner source and linked token, limited to
                // MergeParallelCount concurrent files.
                await Utils.ParallelForEachAsync(crossChunkFiles,
                        chunkFileDotJsonInfo =>
                        {
                            return DecompressChunksToFile(chunkFileDotJsonInfo, innerCancellationTokenSource,
                                combinedCancellationToken);
                        },
                        (chunkFileDotJsonInfo, result) =>
                        {
                            parallelDecompressRemainingResults.Add(new Tuple<ChunkFileDotJsonInfo, OperationResult>(
                                chunkFileDotJsonInfo,
                                result));
                        },
                        MergeParallelCount)
                    .ConfigureAwait(false);
                // Same classification as after the download pass: all-cancel means cancelled,
                // otherwise the first real failure wins.
                if (parallelDecompressRemainingResults.Any(result => result.Item2 == null || !result.Item2.Success))
                {
                    if (parallelDecompressRemainingResults.All(result =>
                        result.Item2 != null && (result.Item2.Success || result.Item2.Cancel)))
                    {
                        Logger.GetInstance(typeof(FileChunkingDownloadSource)).Info(
                            "Cross chunk merge cancelled. AppId: " + _downloadInfo.AppId,
                            "StartAsync");
                        _downloadEventListener?.Report(new EventInfo(null, _downloadIdentity,
                            DownloadEvent.PartialDownloadCancelled));
                        return DownloadStatus.Cancel;
                    }

                    var failedResult =
                        parallelDecompressRemainingResults.FirstOrDefault(result =>
                            !result.Item2.Success && !result.Item2.Cancel)?.Item2 ?? DownloadStatus.InternalError;
                    Logger.GetInstance(typeof(FileChunkingDownloadSource)).Error(
                        $"Cross chunk merge error. AppId: {_downloadInfo.AppId} " +
                        $"Error: {failedResult.Status} Exception: {failedResult.Exception}",
                        "StartAsync");
                    // This failure is also reported as a BI error event before it is wrapped and
                    // returned.
                    ReportBiErrorEvent(failedResult);
                    return new OperationResult<DownloadBiInfo>(failedResult);
                }

                // Runs over all FileItems, not only the ones downloaded now. A failure returns
                // without a BI error event, and on success RetValue is the count of files that
                // were changed.
                var removeResult = Utils.RemoveExecuteDenyPermission(_downloadInfo.FileItems, _downloadInfo.FolderPath,
                    _outerCancellationToken);
                if (!removeResult.Success)
                {
                    return new OperationResult<DownloadBiInfo>(removeResult);
                }

                Logger.GetInstance(typeof(FileChunkingDownloadSource)).Info(
                    $"Changed incorrect permission files: {removeResult.RetValue}", "StartAsync");

                // remove zip folder
                Logger.GetInstance(typeof(FileChunkingDownloadSource)).Info(
                    "Remove zip folder: " + _zipDestFolder, "StartAsync");
                // A failed delete is only logged; the download still completes as a success.
                try
                {
                    Directory.Delete(_zipDestFolder, true);
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(FileChunkingDownloadSource)).Error(
                        "Unable to delete " + _zipDestFolder + " after all file downloaded and decompressed.", e,
                        "StartAsync");
                }

                Logger.GetInstance(typeof(FileChunkingDownloadSource)).Info(
                    $"Download completed. AppId: {_downloadInfo.AppId} Version: {_downloadInfo.Version} " +
                    $"Branch: {_downloadInfo.Branch} ",
                    "StartAsync");
                // The final progress report gives the total size of all FileItems and the last
                // measured speed.
                _downloadProgressListener?.Report(new ProgressInfo(null,
                    _downloadInfo.FileItems.Sum(file => file.Size), 0, _bps));
                _downloadEventListener?.Report(new EventInfo(null, _downloadIdentity,
                    DownloadEvent.PartialDownloadCompleted));
                // Success is returned only after both parallel passes and the permission step have
                // succeeded.
                return DownloadStatus.Success;
            }
        }
    }
}
