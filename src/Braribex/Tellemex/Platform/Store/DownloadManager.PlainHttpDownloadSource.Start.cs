/*
 * Runs one plain HTTP download and folds every step into a single OperationResult<DownloadBiInfo>.
 * Input, listeners and the caller's token are stored in fields that the progress, event and
 * single-file members read, so they are set before any of those members run. Items already on disk
 * are checked first, then partial files may be removed and missing files copied from a sibling
 * folder. Only items still not downloaded go to the parallel HTTP stage, whose per-item results
 * decide success, cancel or error.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Diagnostics;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Net;
using Braribex.Vita.Core.Runtime;
using Braribex.Vita.Core.Util;

namespace Braribex.Tellemex.Platform.Store
{
#pragma warning disable CS0612 // 類型或成員已經不具有功能
    internal abstract partial class DownloadManager
    {
        public partial class PlainHttpDownloadSource : IDownloadSource
        {
            /// <summary>
            /// Every early exit returns a DownloadStatus value or wraps a failed helper result, so
            /// the caller always gets a result and never an exception for these expected failures.
            /// </summary>
            public async Task<OperationResult<DownloadBiInfo>> StartAsync(DownloadInfo downloadInfo,
                IProgress<ProgressInfo> downloadProgressListener, IProgress<EventInfo> downloadEventListener,
                CancellationToken outerCancellationToken)
            {
                // The as-cast gives null for any other DownloadInfo subtype or a null argument,
                // and both cases are handled by the check below.
                _downloadInfo = downloadInfo as PlainHttpDownloadInfo;

                if (_downloadInfo == null)
                {
                    Logger.GetInstance(typeof(PlainHttpDownloadSource))
                        .Error("Cdn download error when casting input DownloadInfo to CdnDownloadInfo.", "StartAsync");

                    ReportBiErrorEvent(DownloadStatus.InternalError);

                    // This relies on an implicit conversion from DownloadStatus to
                    // OperationResult<DownloadBiInfo>, which the other status returns in this
                    // method use as well.
                    return DownloadStatus.InternalError;
                }


                // These fields are assigned only after the type check passes, because the
                // callbacks and single-file downloads below read them rather than the parameters.
                _outerCancellationToken = outerCancellationToken;
                _downloadProgressListener = downloadProgressListener;
                _downloadEventListener = downloadEventListener;

                // Every event raised by this run carries this identity, built from app, version,
                // branch and this source's type name.
                _downloadIdentity = new DownloadIdentity(
                    _downloadInfo.AppId,
                    _downloadInfo.Version,
                    _downloadInfo.Branch,
                    typeof(PlainHttpDownloadSource).FullName
                );

                Logger.GetInstance(typeof(PlainHttpDownloadSource))
                    .Info("Cdn download started. " + string.Format(
                              "AppId: {0} Version: {1} Branch: {2} LastDownloadSource: {3}",
                              _downloadInfo.AppId,
                              _downloadInfo.Version,
                              _downloadInfo.Branch,
                              _downloadInfo.LastDownloadSource
                          ), "StartAsync");

                // The started event is sent before the verify-started event, and the
                // verify-completed event only follows after any sibling copy.
                _downloadEventListener?.Report(new EventInfo(
                    null,
                    _downloadIdentity,
                    DownloadEvent.PartialDownloadStarted));

                _downloadEventListener?.Report(new EventInfo(
                    null,
                    _downloadIdentity,
                    DownloadEvent.PartialDownloadVerifyStarted));

                // Later steps filter on each item's IsDownloaded, so this status pass has to
                // finish first; each file name it reports is forwarded as a VerifyExtraInfo event.
                var updateFileItemsDownloadStatusResult = await Utils.UpdateFileItemsDownloadStatus(
                        _downloadInfo.FileItems,
                        _downloadInfo.FolderPath,
                        new Progress<string>(fileName =>
                        {
                            _downloadEventListener?.Report(new EventInfo(
                                null,
                                _downloadIdentity,
                                DownloadEvent.PartialDownloadVerifyExtraInfo,
                                null,
                                fileName));
                        }
                        ),
                        _outerCancellationToken
                    )
                    .ConfigureAwait(false);

                // A failed check is reported through ReportBiErrorEvent and then returned wrapped,
                // so the caller sees the helper's own status.
                if (!updateFileItemsDownloadStatusResult.Success)
                {
                    ReportBiErrorEvent(updateFileItemsDownloadStatusResult);

                    return new OperationResult<DownloadBiInfo>(updateFileItemsDownloadStatusResult);
                }

                // Uncompleted files are removed only when the last run used a different source
                // type; when the previous source was this type they are left in place.
                if (_downloadInfo.LastDownloadSource != typeof(PlainHttpDownloadSource).FullName)
                {
                    var removeUncompletedFileResult = Utils.RemoveUncompletedFiles(_downloadInfo.FileItems,
                        _downloadInfo.FolderPath, _outerCancellationToken);

                    if (!removeUncompletedFileResult.Success)
                    {
                        ReportBiErrorEvent(removeUncompletedFileResult);

                        return new OperationResult<DownloadBiInfo>(removeUncompletedFileResult);
                    }

                    Logger.GetInstance(typeof(PlainHttpDownloadSource))
                        .Info(string.Format("Cdn download remove uncompleted files: {0}",
                                  removeUncompletedFileResult.RetValue), "StartAsync");
                }

                // Download From Sibling Folder;
                if (!string.IsNullOrEmpty(_downloadInfo.SiblingFolderPath))
                {
                    // The sibling snapshot is read once and then searched per item, so files added
                    // to the sibling folder during the copy are not seen.
                    var siblingFileItems = Utils.GetSnapshotFileItems(_downloadInfo.SiblingFolderPath,
                        _downloadInfo.AppId);

                    Logger.GetInstance(typeof(PlainHttpDownloadSource))
                        .Info(string.Format("collected snapshot fileitem size: {0}",
                            siblingFileItems.Count), "StartAsync");

                    foreach (var fileItem in _downloadInfo.FileItems)
                    {
                        // Cancellation is checked before each item, so a cancel here returns at
                        // once without a cancelled event or progress setup.
                        if (_outerCancellationToken.IsCancellationRequested)
                        {
                            return DownloadStatus.Cancel;
                        }

                        if (fileItem.IsDownloaded) continue;

                        // Items are matched on RelPath only; when the sibling has no such file
                        // this is null and is still passed to the copy helper.
                        var siblingFileItem = siblingFileItems.FirstOrDefault(fi => fi.RelPath == fileItem.RelPath);

                        var copyFileResult = await Utils.CopyFileFromSiblingAsync(
                            _downloadInfo.SiblingFolderPath,
                            _downloadInfo.SiblingDownloadEpoch,
                            fileItem, _downloadInfo.FolderPath, siblingFileItem,
                            new Progress<string>(fileName =>
                                {
                                    _downloadEventListener?.Report(new EventInfo(
                                        null,
                                        _downloadIdentity,
                                        DownloadEvent.PartialDownloadVerifyExtraInfo,
                                        null,
                                        fileName));
                                }
                            ),
                            _outerCancellationToken
                        ).ConfigureAwait(false);


                        // Cancel is tested before Success, so a cancelled copy ends the whole run
                        // instead of falling back to HTTP for that file.
                        if (copyFileResult.Cancel)
                        {
                            return DownloadStatus.Cancel;
                        }

                        // A failed copy leaves IsDownloaded false, so that file is picked up again
                        // by the parallel HTTP stage below.
                        if (copyFileResult.Success)
                        {
                            fileItem.IsDownloaded = true;

                            Logger.GetInstance(typeof(PlainHttpDownloadSource))
                                .Info(
                                    string.Format(
                                        "Cdn download single file completed (copied). FilePath: {0} Size: {1}.",
                                        Path.Combine(_downloadInfo.FolderPath, fileItem.RelPath), fileItem.Size
                                    ), "StartAsync");
                        }
                    }
                }

                // Speed and progress counters are zeroed right before the stopwatch runs, so bytes
                // counted during this run start from a clean state.
                _appProgressSize = 0L;
                _bps = 0L;
                _bpsTotalBytesRead = 0L;
                _bpsStopwatch.Start();

                // Both verified and copied items count here; for example, downloaded items of 100
                // and 250 bytes give 350, reported as progress in one step.
                var skippedFilesSize =
                    _downloadInfo.FileItems.Where(f => f.IsDownloaded).Sum(f => f.Size);

                Logger.GetInstance(typeof(PlainHttpDownloadSource))
                    .Info(
                        string.Format("Skipped downloaded files: {0} bytes.", skippedFilesSize),
                        "StartAsync"
                    );

                // When nothing was skipped, no progress call is made at this point.
                if (skippedFilesSize > 0)
                {
                    SetDownloadProgress(skippedFilesSize, false, true);
                }

                _downloadEventListener?.Report(new EventInfo(
                    null,
                    _downloadIdentity,
                    DownloadEvent.PartialDownloadVerifyCompleted));

                // Only items still marked not downloaded are queued, in the order
                // GetOrderedFileItems returns.
                var fileItemsToDownload = GetOrderedFileItems(_downloadInfo.FileItems.Where(f => !f.IsDownloaded).ToList());

                var parallelCount = _downloadInfo.ParallelDownloadCount;

                // A ConcurrentBag is used because the completion callback can be called from
                // several workers at once; it keeps no order.
                var results = new ConcurrentBag<Tuple<FileItem, OperationResult<DownloadBiInfo>>>();

                // The inner source is handed to each single-file download along with the combined
                // token, which is cancelled when either the caller's token or this inner source is
                // cancelled.
                var innerCancellationTokenSource = new CancellationTokenSource();

                var combinedCancellationToken = CancellationTokenSource
                    .CreateLinkedTokenSource(_outerCancellationToken, innerCancellationTokenSource.Token).Token;

                // At most parallelCount downloads run at a time, and every finished item adds one
                // result to the bag.
                await Utils.ParallelForEachAsync(fileItemsToDownload,
                    fileItem => DownloadSingleFileFromCdnAsync(fileItem, innerCancellationTokenSource,
                        combinedCancellationToken),
                    (fileItem, result) => results.Add(new Tuple<FileItem, OperationResult<DownloadBiInfo>>(fileItem, result)),
                    parallelCount).ConfigureAwait(false);

                // The stopwatch is stopped only after all parallel workers have finished.
                _bpsStopwatch.Stop();

                // All is true on an empty bag, so a run where every file was already present or
                // copied takes this success branch; a null result counts as not successful.
                if (results.All(result => result.Item2 != null && result.Item2.Success))
                {
                    // Permissions are fixed over all file items, not only those downloaded in this
                    // run, and a failure here returns without a BI error event.
                    var result = Utils.RemoveExecuteDenyPermission(_downloadInfo.FileItems, _downloadInfo.FolderPath,
                        _outerCancellationToken);

                    if (!result.Success)
                    {
                        return new OperationResult<DownloadBiInfo>(result);
                    }

                    Logger.GetInstance(typeof(PlainHttpDownloadSource))
                        .Info(string.Format("Cdn download change incorrect permission files: {0}", result.RetValue),
                            "StartAsync");

                    Logger.GetInstance(typeof(PlainHttpDownloadSource))
                        .Info("Cdn download completed. AppId: " + _downloadInfo.AppId, "StartAsync");

                    _downloadEventListener?.Report(new EventInfo(
                        null,
                        _downloadIdentity,
                        DownloadEvent.PartialDownloadCompleted
                    ));

                    // The zip staging folder is deleted after completion; any exception, such as a
                    // missing folder, is ignored so a finished download still succeeds.
                    var zipFolder = Path.Combine(_downloadInfo.FolderPath, DownloadConfig.ZipDestRelFolder);

                    try
                    {
                        Directory.Delete(zipFolder, true);
                    }
                    catch (Exception) { }

                    return DownloadStatus.Success;
                }

                // A mix of successes and cancels counts as cancelled; for example, three successes
                // and one cancel return Cancel with a cancelled event.
                if (results.All(result => result.Item2 != null && (result.Item2.Success || result.Item2.Cancel)))
                {
                    Logger.GetInstance(typeof(PlainHttpDownloadSource))
                        .Info("Cdn download cancelled when parallel downloading. AppId: " + _downloadInfo.AppId,
                            "StartAsync");

                    _downloadEventListener?.Report(new EventInfo(
                        null,
                        _downloadIdentity,
                        DownloadEvent.PartialDownloadCancelled));

                    return DownloadStatus.Cancel;
                }

                // The first entry that is neither success nor cancel is taken; since the bag has
                // no order, which error is returned when several items fail is not fixed.
                var downloadBiInfo = results.FirstOrDefault(result => !result.Item2.Success && !result.Item2.Cancel)?.Item2;

                // If no such entry is found, InternalError is used so a non-null result is always
                // logged and returned.
                downloadBiInfo = downloadBiInfo ?? DownloadStatus.InternalError;

                Logger.GetInstance(typeof(PlainHttpDownloadSource))
                    .Error(string.Format(
                        "Cdn download error when parallel downloading. AppId: {0} Error: {1} Exception: {2}",
                        _downloadInfo.AppId, downloadBiInfo.Status, downloadBiInfo.Exception), "StartAsync");

                return downloadBiInfo;
            }
        }
    }
#pragma warning restore CS0612 // 類型或成員已經不具有功能
}
