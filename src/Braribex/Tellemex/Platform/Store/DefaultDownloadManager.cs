/*
 * Downloads a set of apps as one persisted job: the manager creates, serializes and reads back
 * DefaultDownloadJob instances, and the job does the work. Starting a job first walks every entry
 * to fetch its update and net-method JSON, file list, size and ordered download sources, and
 * deletes the files of disabled entries. It then downloads each enabled entry that is not yet
 * downloaded, one after another. Each app tries its download sources in priority order and moves
 * to the next one after a failure, while source progress and events flow back through Progress
 * callbacks into the job's reporters. Progress counters are shared under one lock, and BI events
 * record counts, sizes and timing from start to completion or stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.AccessControl;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Net;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Download manager whose jobs are always DefaultDownloadJob; its three overrides map base
    /// persistence and creation hooks onto that type.
    /// </summary>
    internal class DefaultDownloadManager : DownloadManager
    {
        /// <summary>
        /// Reads a persisted job from filePath and returns null instead of a partial job when
        /// deserialization fails.
        /// </summary>
        protected override DownloadJob OnDeserializeDownloadJob(string filePath)
        {
            var opDownloadJob = Utils.DeserializeDownloadJob<DefaultDownloadJob>(filePath);
            if (!opDownloadJob.Success)
            {
                return null;
            }

            return opDownloadJob.RetValue;
        }

        /// <summary>
        /// Only a DefaultDownloadJob can be persisted, keyed by its DownloadId; any other job type
        /// yields InternalError without writing anything.
        /// </summary>
        protected override OperationResult OnSerializeDownloadJob(DownloadJob downloadJob)
        {
            var defaultDownloadJob = downloadJob as DefaultDownloadJob;
            if (defaultDownloadJob != null)
            {
                return Utils.SerializeDownloadJob(defaultDownloadJob.DownloadId, defaultDownloadJob);
            }

            return (OperationResult)DownloadStatus.InternalError;
        }

        /// <summary>
        /// Wraps each incoming DownloadInfo in a DefaultDownloadInfo through the job's internal
        /// constructor.
        /// </summary>
        protected override DownloadJob OnCreateDownloadJob(List<DownloadInfo> downloadInfos)
        {
            return new DefaultDownloadJob(downloadInfos);
        }

        /// <summary>
        /// Job that downloads several apps in sequence, keeping per-app state in
        /// DefaultDownloadInfos so a serialized job can resume where it stopped.
        /// </summary>
        public class DefaultDownloadJob : DownloadJob
        {
            /// <summary>
            /// Builds the per-app list from the given infos; the base constructor receives the same
            /// list.
            /// </summary>
            internal DefaultDownloadJob(List<DownloadInfo> downloadInfos)
                : base(downloadInfos)
            {
                DefaultDownloadInfos = CreateDefaultDownloadInfos(downloadInfos);
            }

            /// <summary>
            /// Parameterless constructor leaves DefaultDownloadInfos as the empty list from its
            /// initializer, to be filled later, for example by a deserializer or
            /// OnResetDownloadInfos.
            /// </summary>
            public DefaultDownloadJob()
            {
            }

            public List<DefaultDownloadInfo> DefaultDownloadInfos { get; set; } = new List<DefaultDownloadInfo>();

            /// <summary>
            /// Guards _progressSize and _completeDownloadedProgressSize, which are written both by
            /// the start loop and by progress callbacks.
            /// </summary>
            private readonly object _progressSizeLock = new object();

            /// <summary>
            /// Runs in two passes over DefaultDownloadInfos: first it gathers manifests, sizes and
            /// sources for every entry, then it downloads the entries that still need it. Any
            /// failed step reported through OnErrorHandled ends the method early, so completion
            /// events are only sent when every step succeeded.
            /// </summary>
            protected override async Task OnStartAsync(Identity.AccountProxy accountProxy)
            {
                Logger.GetInstance(typeof(DefaultDownloadJob)).Info("Started. DownloadId: " + DownloadId + " AppIds: [" + string.Join(",", DefaultDownloadInfos.Select(info => info.AppId)) + "]", "OnStartAsync");

                // A fresh token source per start, so a token cancelled by an earlier OnStop does
                // not cancel this run.
                _cancellationTokenSource = new CancellationTokenSource();
                CurrentDownloadSource = null;

                // Progress<T> posts callbacks through the context captured here, or on the thread
                // pool when there is none, which is why the progress counters are locked.
                _progressUpdater = new Progress<ProgressInfo>(OnDownloadProgressUpdated);
                _eventUpdater = new Progress<EventInfo>(OnDownloadEventUpdated);

                // Counters restart at zero on every start; already downloaded apps add their size
                // back in the second pass.
                lock (_progressSizeLock)
                {
                    _progressSize = 0;
                    _completeDownloadedProgressSize = 0;
                }

                DownloadEventReporter?.Report(new EventInfo(DownloadId, null, DownloadEvent.DownloadStarted, (OperationResult)DownloadStatus.Success, null));

                foreach (var downloadInfo in DefaultDownloadInfos)
                {
                    // Cancellation is checked between entries, so an OnStop during the metadata
                    // pass stops before the next app's web calls.
                    if (_cancellationTokenSource.IsCancellationRequested)
                    {
                        OnErrorHandled((OperationResult)DownloadStatus.Cancel);
                        return;
                    }

                    // Only entries that are both downloaded and enabled are skipped. Disabled
                    // entries still fetch their file list so that their files can be deleted
                    // below.
                    if (downloadInfo.IsDownloaded && downloadInfo.IsEnabled)
                    {
                        continue;
                    }

                    // Get Update V3 JSON.
                    var updateV3 = await WebService.GetDownloadEssentialsV3Async(accountProxy, downloadInfo.AppId, downloadInfo.Branch, ClientProfileFactory.GetInstance().GetClientProfile().GetTags().ToArray(), _cancellationTokenSource.Token).ConfigureAwait(false);
                    if (OnErrorHandled(updateV3))
                    {
                        return;
                    }

                    downloadInfo.UpdateV3JsonObject = updateV3.RetValue;

                    // Get NetMethod JSON.
                    var netMethodV2 = await WebService.GetNetMethodV2Async(downloadInfo.AppId, downloadInfo.Branch, accountProxy, _cancellationTokenSource.Token).ConfigureAwait(false);
                    if (OnErrorHandled(netMethodV2))
                    {
                        return;
                    }

                    downloadInfo.NetMethodV2JsonObject = netMethodV2.RetValue;

                    var opBiTag = Utils.GetBiTagFromNetMethodV2(netMethodV2.RetValue);
                    if (opBiTag.Success)
                    {
                        // When several apps carry a BI tag, the last one read wins, and that tag
                        // is used for all BI events of the job.
                        _biTag = opBiTag.RetValue;
                    }

                    var opParallelCount = Utils.GetParallelCountFromNetMethodV2(netMethodV2.RetValue);
                    // Falls back to the configured plain HTTP parallel count when net-method JSON
                    // gives none.
                    downloadInfo.ParallelDownloadCount = opParallelCount.Success ? opParallelCount.RetValue : DownloadConfig.GetDownloadPlainHttpParallelCount();

                    // DownloadSourceDictionary maps net-method keys to source types; the result
                    // becomes this app's prioritized source list.
                    var opDownloadSources = Utils.GetDownloadSourcesFromNetMethodV2(netMethodV2.RetValue, DownloadSourceDictionary);
                    if (OnErrorHandled(opDownloadSources))
                    {
                        return;
                    }

                    downloadInfo.PrioritizedDownloadSources = opDownloadSources.RetValue;

                    // Get current FileItems.
                    var opFileItems = await Utils.GetFileItemsFromUpdateV3WithNetMethodV2(accountProxy, updateV3.RetValue, downloadInfo.FolderPath, netMethodV2.RetValue, _cancellationTokenSource.Token).ConfigureAwait(false);
                    if (OnErrorHandled(opFileItems))
                    {
                        return;
                    }

                    downloadInfo.FileItems = opFileItems.RetValue;

                    // A disabled entry needs its file list only to remove files; it is marked not
                    // downloaded so that re-enabling it later downloads it again.
                    if (!downloadInfo.IsEnabled)
                    {
                        DeleteAppFiles(downloadInfo);
                        downloadInfo.IsDownloaded = false;
                        continue;
                    }

                    // Get whole app size from total size of every FileItem.
                    var opTotalSizeFromUpdateV3 = await Utils.GetTotalSizeFromUpdateV3(accountProxy, updateV3.RetValue, _cancellationTokenSource.Token).ConfigureAwait(false);
                    if (OnErrorHandled(opTotalSizeFromUpdateV3))
                    {
                        return;
                    }

                    // TotalSize is the sum of all file item sizes from the update JSON, used both
                    // for progress totals and for BI throughput.
                    downloadInfo.TotalSize = opTotalSizeFromUpdateV3.RetValue;

                    // Remove plain http download source if the files URL is missing.
                    if (string.IsNullOrEmpty(updateV3.RetValue.ParseString("filesUrl")))
                    {
                        downloadInfo.PrioritizedDownloadSources.Remove(typeof(PlainHttpDownloadSource));
                    }

                    // Remove file chunking download source if updatev3 chunk list is missing.
                    if (updateV3.RetValue.ParseJsonObject("chunks") == null)
                    {
                        downloadInfo.PrioritizedDownloadSources.Remove(typeof(FileChunkingDownloadSource));
                    }
                }

                // The folder and overall total are only set up when at least one enabled app still
                // needs downloading; otherwise _totalSize keeps its earlier value.
                if (DefaultDownloadInfos.Any(q => !q.IsDownloaded && q.IsEnabled))
                {
                    // Create destination folder with access rights.
                    var opCreateDir = Utils.CreateDirWithAccessRight(DefaultDownloadInfos[0].FolderPath, FileSystemRights.FullControl, FileSystemRights.FullControl, FileSystemRights.FullControl, false);
                    if (OnErrorHandled(opCreateDir))
                    {
                        return;
                    }

                    // The total includes enabled apps that are already downloaded, because their
                    // sizes are also added to both progress counters, keeping the ratio
                    // consistent. For example, a downloaded 100-byte app and a pending 300-byte
                    // app give a total of 400 with progress starting at 100.
                    _totalSize = DefaultDownloadInfos.Where(u => u.IsEnabled).Sum(x => x.TotalSize);
                }

                // The BI stopwatch spans from here to completion, or to OnStop, for throughput and
                // duration.
                _biStopwatch.Restart();

                // BI figures count only apps that actually download in this run, unlike
                // _totalSize.
                _biAppCounts = DefaultDownloadInfos.Count(y => y.IsEnabled && !y.IsDownloaded);

                _biTotalSize = DefaultDownloadInfos.Where(z => z.IsEnabled && !z.IsDownloaded).Sum(ac => ac.TotalSize);
                var biInitial = new DownloadBiInfo(DownloadBiEvent.DownloadProgressInitial)
                {
                    AppCounts = _biAppCounts,
                    TotalSize = _biTotalSize,
                    BiTag = _biTag,
                };
                DownloadEventReporter?.Report(new EventInfo(DownloadId, null, DownloadEvent.DownloadBiEvent, null, Utils.GetSerializedBiExtras(biInitial)));

                // Second pass: disabled entries are skipped, finished ones count as full progress,
                // and the rest are downloaded in list order.
                foreach (var downloadInfo in DefaultDownloadInfos)
                {
                    if (!downloadInfo.IsEnabled)
                    {
                        Logger.GetInstance(typeof(DefaultDownloadJob)).Info($"Skip disabled AppId: {downloadInfo.AppId} Branch: {downloadInfo.Branch} Version: {downloadInfo.Version}.", "OnStartAsync");
                        continue;
                    }

                    if (downloadInfo.IsDownloaded)
                    {
                        Logger.GetInstance(typeof(DefaultDownloadJob)).Info($"Skip already downloaded AppId: {downloadInfo.AppId} Branch: {downloadInfo.Branch} Version: {downloadInfo.Version}.", "OnStartAsync");
                        lock (_progressSizeLock)
                        {
                            // A finished app counts as fully progressed and fully completed, so
                            // later callbacks from other apps start from its size.
                            _progressSize += downloadInfo.TotalSize;
                            _completeDownloadedProgressSize += downloadInfo.TotalSize;
                        }

                        continue;
                    }

                    // Snapshots the app's file items to its snapshot path before download begins.
                    Utils.SetSnapshotFileItems(downloadInfo.FileItems, Utils.GetSnapshotFileItemsPath(downloadInfo.FolderPath, downloadInfo.AppId));

                    var opDownload = await DownloadAppAsync(downloadInfo, _cancellationTokenSource.Token).ConfigureAwait(false);
                    if (OnErrorHandled(opDownload))
                    {
                        return;
                    }

                    // After a successful download the app's size moves into the completed counter.
                    // _progressSize is not updated here; the next progress callback recomputes it
                    // from the new base.
                    downloadInfo.IsDownloaded = true;

                    lock (_progressSizeLock)
                    {
                        _completeDownloadedProgressSize += downloadInfo.TotalSize;
                    }
                }

                // Clears the source reference once all apps are done, so no finished source stays
                // referenced.
                CurrentDownloadSource = null;

                Logger.GetInstance(typeof(DefaultDownloadJob)).Info("Download completed. DownloadId: " + DownloadId + " AppIds: [" + string.Join(",", DefaultDownloadInfos.Select(info => info.AppId)) + "]", "OnStartAsync");

                DownloadEventReporter?.Report(new EventInfo(DownloadId, null, DownloadEvent.DownloadCompleted, (OperationResult)DownloadStatus.Success, null));

                // Whole-job throughput counts only bytes of apps downloaded in this run; for
                // example, 500,000,000 bytes over 100 seconds gives 5,000,000 bytes per second.
                var downloadBytesPerSecond = _biTotalSize / _biStopwatch.Elapsed.TotalSeconds;
                var biDuration = _biStopwatch.ElapsedMilliseconds;
                var biFinal = new DownloadBiInfo(DownloadBiEvent.DownloadProgressCompleted)
                {
                    AppCounts = _biAppCounts,
                    TotalSize = _biTotalSize,
                    BytesPerSecond = downloadBytesPerSecond,
                    Duration = biDuration,
                    BiTag = _biTag,
                };
                DownloadEventReporter?.Report(new EventInfo(DownloadId, null, DownloadEvent.DownloadBiEvent, null, Utils.GetSerializedBiExtras(biFinal)));
            }

            /// <summary>
            /// Cancels the running token, if a start has created one, and reports a stopped BI
            /// event with the time elapsed since the BI stopwatch was last restarted.
            /// </summary>
            protected override void OnStop()
            {
                Logger.GetInstance(typeof(DefaultDownloadJob)).Info("OnStop DownloadId: " + DownloadId, "OnStop");

                // The null check covers a stop before any start, when no token source exists yet.
                _cancellationTokenSource?.Cancel();

                var biDuration = _biStopwatch.ElapsedMilliseconds;
                var biStopped = new DownloadBiInfo(DownloadBiEvent.DownloadProgressStopped)
                {
                    AppCounts = _biAppCounts,
                    TotalSize = _biTotalSize,
                    Duration = biDuration,
                    BiTag = _biTag,
                };
                DownloadEventReporter?.Report(new EventInfo(DownloadId, null, DownloadEvent.DownloadBiEvent, null, Utils.GetSerializedBiExtras(biStopped)));
            }

            /// <summary>
            /// Replaces all per-app state with fresh wrappers, so download flags, last sources and
            /// fetched JSON start from their defaults.
            /// </summary>
            protected override void OnResetDownloadInfos(List<DownloadInfo> downloadInfos)
            {
                DefaultDownloadInfos = CreateDefaultDownloadInfos(downloadInfos);
            }

            /// <summary>
            /// Projects entries back to plain DownloadInfo values, copying identity, folders,
            /// sibling data and the enabled flag but not the download state; a null list gives an
            /// empty result.
            /// </summary>
            protected override List<DownloadInfo> OnGetDownloadInfos()
            {
                var downloadInfos = new List<DownloadInfo>();
                if (DefaultDownloadInfos == null)
                {
                    return downloadInfos;
                }

                foreach (var item in DefaultDownloadInfos)
                {
                    downloadInfos.Add(new DownloadInfo(item.AppId, item.Version, item.Branch, item.FolderPath, item.SiblingFolderPath, item.SiblingDownloadEpoch, item.IsEnabled));
                }

                return downloadInfos;
            }

            /// <summary>
            /// Completed when every entry is downloaded or disabled; an empty list counts as
            /// completed because All is true for no elements.
            /// </summary>
            protected override bool OnIsCompleted()
            {
                return DefaultDownloadInfos != null && DefaultDownloadInfos.All(app => app.IsDownloaded || !app.IsEnabled);
            }

            /// <summary>
            /// CreateDefaultDownloadInfos.
            /// </summary>
            /// <returns>List(DefaultDownloadInfo).</returns>
            /// <param name="downloadInfos">downloadInfos.</param>
            private static List<DefaultDownloadInfo> CreateDefaultDownloadInfos(List<DownloadInfo> downloadInfos)
            {
                var defaultDownloadInfos = new List<DefaultDownloadInfo>();
                downloadInfos.ForEach(delegate (DownloadInfo downloadInfo)
                {
                    defaultDownloadInfos.Add(new DefaultDownloadInfo(downloadInfo));
                });

                return defaultDownloadInfos;
            }

            /// <summary>
            /// Deletes each listed file that exists under the app's folder. Each file has its own
            /// try/catch, so one failing delete is logged and the rest still run.
            /// </summary>
            private static void DeleteAppFiles(DefaultDownloadInfo downloadInfo)
            {
                Logger.GetInstance(typeof(DefaultDownloadJob)).Info($"Delete disabled app AppId: {downloadInfo.AppId} Branch: {downloadInfo.Branch} Version: {downloadInfo.Version}.", "DeleteAppFiles");
                foreach (var fileItem in downloadInfo.FileItems)
                {
                    try
                    {
                        var filePath = System.IO.Path.Combine(downloadInfo.FolderPath, fileItem.RelPath);
                        if (System.IO.File.Exists(filePath))
                        {
                            System.IO.File.Delete(filePath);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.GetInstance(typeof(DefaultDownloadJob)).Error($"Delete disabled app file error: {e}", "DeleteAppFiles");
                    }
                }
            }

            /// <summary>
            /// DownloadAppAsync.
            /// </summary>
            /// <returns>
            /// The <see cref="T:System.Threading.Tasks.Task`1" /> with class object of <see cref="OperationResult" />.
            /// </returns>
            /// <param name="defaultDownloadInfo">DefaultDownloadInfo.</param>
            /// <param name="cancellationToken">cancellation token.</param>
            private async Task<OperationResult> DownloadAppAsync(DefaultDownloadInfo defaultDownloadInfo, CancellationToken cancellationToken)
            {
                // Works on a copy so that reordering below leaves the stored priority list
                // unchanged.
                var downloadSources = defaultDownloadInfo.PrioritizedDownloadSources.ToList();
                var opDownload = new OperationResult<DownloadBiInfo>(DownloadStatus.InternalError);

                Logger.GetInstance(typeof(DefaultDownloadJob)).Info("Started. AppId: " + defaultDownloadInfo.AppId + " LastDownloadSource: " + defaultDownloadInfo.LastDownloadSource + " downloadSources: [" + string.Join(",", downloadSources.Select(t => t.FullName)) + "]", "DownloadAppAsync");

                var index = -1;
                var downloadSourceReason = DownloadSourceReason.TopPriority;
                var overrideDownloadSource = DownloadConfig.GetOverrideDownloadSource();
                // Override value 1 selects plain HTTP and 2 selects chunking; any other value, or
                // a source missing from the list, leaves index at -1.
                if (overrideDownloadSource == 1)
                {
                    Logger.GetInstance(typeof(DefaultDownloadJob)).Info($"Use override download source: {typeof(PlainHttpDownloadSource).FullName}", "DownloadAppAsync");
                    index = downloadSources.FindIndex(type => type.FullName == typeof(PlainHttpDownloadSource).FullName);
                }
                else if (overrideDownloadSource == 2)
                {
                    Logger.GetInstance(typeof(DefaultDownloadJob)).Info($"Use override download source: {typeof(FileChunkingDownloadSource).FullName}", "DownloadAppAsync");
                    index = downloadSources.FindIndex(type => type.FullName == typeof(FileChunkingDownloadSource).FullName);
                }

                // Resuming with the previous source applies only when no override matched. The
                // reason is set to Resume even if that source is not found in the list.
                if (index == -1 && !string.IsNullOrEmpty(defaultDownloadInfo.LastDownloadSource))
                {
                    Logger.GetInstance(typeof(DefaultDownloadJob)).Info($"Use last download source: {defaultDownloadInfo.LastDownloadSource}", "DownloadAppAsync");
                    index = downloadSources.FindIndex(type => type.FullName == defaultDownloadInfo.LastDownloadSource);
                    downloadSourceReason = DownloadSourceReason.Resume;
                }

                // Moves the chosen source to the front while keeping the others in order; index 0
                // is already first and -1 changes nothing. For example, [PlainHttp, FileChunking]
                // with last source FileChunking gives index 1 and becomes [FileChunking,
                // PlainHttp].
                if (index > 0)
                {
                    var type = downloadSources[index];
                    downloadSources.RemoveAt(index);
                    downloadSources.Insert(0, type);
                }

                // Counts apps attempted across the job, so each BI event carries this app's
                // position.
                _biAppIndex++;

                var stopwatch = new Stopwatch();
                stopwatch.Start();
                for (var retryCount = 0; retryCount < downloadSources.Count; retryCount++)
                {
                    var type = downloadSources[retryCount];
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return (OperationResult)DownloadStatus.Cancel;
                    }

                    // Source types need a public parameterless constructor; any without one are
                    // skipped with no BI event.
                    var ctor = type.GetConstructor(new Type[0]);
                    if (ctor == null)
                    {
                        continue;
                    }

                    // The previous value is kept for building the plain HTTP info. The new value
                    // is stored before starting, so a job serialized during download records the
                    // source in use and a resume can prefer it.
                    var lastDownloadSource = defaultDownloadInfo.LastDownloadSource;
                    defaultDownloadInfo.LastDownloadSource = type.FullName;
                    CurrentDownloadSource = (IDownloadSource)ctor.Invoke(new object[0]);
                    var downloadIdentity = new DownloadIdentity(defaultDownloadInfo.AppId, defaultDownloadInfo.Version, defaultDownloadInfo.Branch, type.FullName);
                    var downloadBi = new DownloadBiInfo(DownloadBiEvent.Unknown)
                    {
                        AppCounts = _biAppCounts,
                        TotalSize = defaultDownloadInfo.TotalSize,
                        AppIndex = _biAppIndex,
                        DownloadSource = type.FullName,
                        DownloadSourceReason = downloadSourceReason,
                        Connections = defaultDownloadInfo.ParallelDownloadCount,
                        AppId = defaultDownloadInfo.AppId,
                        BiTag = _biTag,
                    };

                    // Every attempt after the first is reported as a method change caused by the
                    // previous error.
                    if (retryCount != 0)
                    {
                        downloadBi.DownloadSourceReason = DownloadSourceReason.PreviousError;
                        var biMethodChanged = new DownloadBiInfo(downloadBi)
                        {
                            DownloadBiEvent = DownloadBiEvent.DownloadProgressMethodChanged,
                        };
                        DownloadEventReporter?.Report(new EventInfo(DownloadId, downloadIdentity, DownloadEvent.DownloadBiEvent, null, Utils.GetSerializedBiExtras(biMethodChanged)));
                    }

                    var biStarted = new DownloadBiInfo(downloadBi)
                    {
                        DownloadBiEvent = DownloadBiEvent.DownloadProgressStarted,
                    };
                    DownloadEventReporter?.Report(new EventInfo(DownloadId, downloadIdentity, DownloadEvent.DownloadBiEvent, null, Utils.GetSerializedBiExtras(biStarted)));

                    // A copy of the BI info goes to the source. A null info means no CDN targets
                    // or an unknown type, and it ends the app with ServerResponseError without
                    // trying the remaining sources.
                    var downloadInfo = CreateDownloadInfoByDownloadSource(defaultDownloadInfo, type, lastDownloadSource, new DownloadBiInfo(downloadBi));
                    if (downloadInfo == null)
                    {
                        return (OperationResult)DownloadStatus.ServerResponseError;
                    }

                    opDownload = await CurrentDownloadSource.StartAsync(downloadInfo, _progressUpdater, _eventUpdater, cancellationToken).ConfigureAwait(false);
                    if (!opDownload.Success)
                    {
                        // Cancellation reported by the source or by the token ends the app as
                        // Cancel, with no error BI event.
                        if (opDownload.Cancel || cancellationToken.IsCancellationRequested)
                        {
                            return (OperationResult)DownloadStatus.Cancel;
                        }

                        // Falls through to the next source unless this was the last one, or the
                        // failure is a connection error while no internet is available, since
                        // another source would fail the same way. For example, with two sources
                        // and the first failing on connection errors while offline, the second is
                        // not tried.
                        if (retryCount != downloadSources.Count - 1 && (opDownload.Status != DownloadStatus.ServerConnectionError || NetworkInterface.IsInternetAvailable()))
                        {
                            continue;
                        }

                        var biErrorTerminated = new DownloadBiInfo(downloadBi)
                        {
                            DownloadBiEvent = DownloadBiEvent.DownloadProgressErrorTerminated,
                        };
                        // Without a detailed result only the status and exception are recorded;
                        // otherwise the source's URL, sizes, codes, response and call stack go
                        // into the event.
                        if (opDownload.RetValue == null)
                        {
                            biErrorTerminated.ErrorCode = opDownload.Status;
                            biErrorTerminated.CallStack = opDownload.Exception?.ToString() ?? "";
                        }
                        else
                        {
                            biErrorTerminated.ProgressSize = opDownload.RetValue.ProgressSize;
                            biErrorTerminated.Duration = stopwatch.ElapsedMilliseconds;
                            biErrorTerminated.Url = opDownload.RetValue.Url ?? "";
                            biErrorTerminated.FileSize = opDownload.RetValue.FileSize;
                            biErrorTerminated.StatusCode = opDownload.RetValue.StatusCode;
                            biErrorTerminated.ErrorCode = opDownload.RetValue.ErrorCode;
                            biErrorTerminated.ServerResponse = opDownload.RetValue.ServerResponse ?? "";
                            biErrorTerminated.CallStack = opDownload.RetValue.CallStack ?? "";
                        }

                        DownloadEventReporter?.Report(new EventInfo(DownloadId, downloadIdentity, DownloadEvent.DownloadBiEvent, null, Utils.GetSerializedBiExtras(biErrorTerminated)));
                        break;
                    }

                    // On success the cached job file for this DownloadId is deleted before the
                    // completion BI event.
                    Utils.DeleteCachedDownloadJob(DownloadId);
                    Logger.GetInstance(typeof(DefaultDownloadJob)).Info("Completed. AppId: " + defaultDownloadInfo.AppId + " DownloadSource: " + type.FullName, "DownloadAppAsync");

                    // Per-app throughput uses this app's size over the time spent on all its
                    // source attempts; for example, 200,000,000 bytes in 40 seconds gives
                    // 5,000,000 bytes per second.
                    var downloadBytesPerSecond = defaultDownloadInfo.TotalSize / stopwatch.Elapsed.TotalSeconds;
                    var biDownloaded = new DownloadBiInfo(downloadBi)
                    {
                        DownloadBiEvent = DownloadBiEvent.DownloadProgressDownloaded,
                        BytesPerSecond = downloadBytesPerSecond,
                        Duration = stopwatch.ElapsedMilliseconds,
                    };
                    DownloadEventReporter?.Report(new EventInfo(DownloadId, downloadIdentity, DownloadEvent.DownloadBiEvent, null, Utils.GetSerializedBiExtras(biDownloaded)));
                    return opDownload;
                }

                // Clearing the last source makes the next attempt start from normal priority. The
                // job is then saved so that the cleared value persists.
                defaultDownloadInfo.LastDownloadSource = string.Empty;
                Utils.SerializeDownloadJob(DownloadId, this);

                Logger.GetInstance(typeof(DefaultDownloadJob)).Error("Failed. AppId: " + defaultDownloadInfo.AppId + " downloadSources: [" + string.Join(",", downloadSources.Select(t => t.FullName)) + "] " + $"Error: {opDownload.Status} Exception: {opDownload.Exception}", "DownloadAppAsync");
                return opDownload;
            }

            /// <summary>
            /// Chooses the source-specific DownloadInfo by comparing the type's full name. Plain
            /// HTTP uses "cdn" targets and the previous source name, while chunking uses "cdn_v2"
            /// targets, the total size and the update JSON. Missing or empty targets, or any other
            /// type, give null.
            /// </summary>
            private static DownloadInfo CreateDownloadInfoByDownloadSource(DefaultDownloadInfo downloadInfo, Type type, string lastDownloadSource, DownloadBiInfo downloadBiInfo)
            {
                if (type.FullName == typeof(PlainHttpDownloadSource).FullName)
                {
                    // Get web service target URI from NetMethod JSON.
                    var opTargetsPlainHttp = Utils.GetCdnTargetsFromNetMethodV2(downloadInfo.NetMethodV2JsonObject, "cdn");
                    if (!opTargetsPlainHttp.Success || opTargetsPlainHttp.RetValue == null || opTargetsPlainHttp.RetValue.Count == 0)
                    {
                        return null;
                    }

                    return PlainHttpDownloadSource.CreateDownloadInfo(downloadInfo, downloadInfo.FileItems, opTargetsPlainHttp.RetValue, lastDownloadSource, downloadInfo.ParallelDownloadCount, downloadBiInfo);
                }

                if (type.FullName == typeof(FileChunkingDownloadSource).FullName)
                {
                    // Get web service target URI from NetMethod JSON.
                    var opTargetsChunking = Utils.GetCdnTargetsFromNetMethodV2(downloadInfo.NetMethodV2JsonObject, "cdn_v2");
                    if (!opTargetsChunking.Success || opTargetsChunking.RetValue == null || opTargetsChunking.RetValue.Count == 0)
                    {
                        return null;
                    }

                    return FileChunkingDownloadSource.CreateDownloadInfo(downloadInfo, downloadInfo.FileItems, opTargetsChunking.RetValue, downloadInfo.TotalSize, downloadInfo.UpdateV3JsonObject, downloadInfo.ParallelDownloadCount, downloadBiInfo);
                }

                return null;
            }

            /// <summary>
            /// OnDownloadProgressUpdated.
            /// </summary>
            /// <param name="progressInfo">progress information.</param>
            private void OnDownloadProgressUpdated(ProgressInfo progressInfo)
            {
                lock (_progressSizeLock)
                {
                    // The progress reported by the current source is relative to its app, so it is
                    // added to the sizes of finished apps. For example, 100 completed bytes plus
                    // 30 current bytes give 130.
                    _progressSize = _completeDownloadedProgressSize + progressInfo.ProgressSize;
                }

                // Reports job-wide progress against _totalSize, with the current source's speed.
                DownloadProgressReporter?.Report(new ProgressInfo(DownloadId, _progressSize, _totalSize, progressInfo.BytesPerSec));
            }

            /// <summary>
            /// OnDownloadEventUpdated.
            /// </summary>
            /// <param name="eventInfo">event information.</param>
            private void OnDownloadEventUpdated(EventInfo eventInfo)
            {
                // Saving the job at each partial download start keeps LastDownloadSource and the
                // download flags on disk for a later resume.
                if (eventInfo.DownloadEvent == DownloadEvent.PartialDownloadStarted)
                {
                    Utils.SerializeDownloadJob(DownloadId, this);
                }

                // Re-reports the event under this job's DownloadId, keeping the source's identity,
                // result and extras.
                DownloadEventReporter?.Report(new EventInfo(DownloadId, eventInfo.DownloadIdentity, eventInfo.DownloadEvent, eventInfo.EventOperationResult, eventInfo.Extra));
            }

            #region Constants

            /// <summary>
            /// Keys match the net-method JSON names used for CDN targets; the mapped types are the
            /// sources this job can build.
            /// </summary>
            private static readonly Dictionary<string, Type> DownloadSourceDictionary = new Dictionary<string, Type>
            {
                { "cdn", typeof(PlainHttpDownloadSource) },
                { "cdn_v2", typeof(FileChunkingDownloadSource) },
            };

            #endregion

            #region Fields

            /// <summary>
            /// Created on each start and passed to every source; it routes progress to
            /// OnDownloadProgressUpdated.
            /// </summary>
            private IProgress<ProgressInfo> _progressUpdater;

            /// <summary>
            /// Routes source events to OnDownloadEventUpdated, which may persist the job.
            /// </summary>
            private IProgress<EventInfo> _eventUpdater;

            /// <summary>
            /// Sum of enabled apps' sizes, used as the progress denominator.
            /// </summary>
            private long _totalSize;

            /// <summary>
            /// Job-wide bytes done so far, read when reporting progress.
            /// </summary>
            private long _progressSize;

            /// <summary>
            /// Replaced on each start and cancelled by OnStop; null until the first start.
            /// </summary>
            private CancellationTokenSource _cancellationTokenSource;

            /// <summary>
            /// Sum of sizes of apps that are finished, whether in this run or before it.
            /// </summary>
            private long _completeDownloadedProgressSize;

            /// <summary>
            /// Number of apps this run downloads, sent with every BI event.
            /// </summary>
            private int _biAppCounts;

            /// <summary>
            /// Incremented before each app download and never reset in this class.
            /// </summary>
            private int _biAppIndex;

            /// <summary>
            /// Bytes this run is expected to download, used for job-wide BI throughput.
            /// </summary>
            private long _biTotalSize;

            private readonly Stopwatch _biStopwatch = new Stopwatch();

            /// <summary>
            /// BI tag read from net-method JSON, empty until one is found.
            /// </summary>
            private string _biTag = string.Empty;

            #endregion

            /// <summary>
            /// Client application and content package download information.
            /// </summary>
            public class DefaultDownloadInfo : DownloadInfo
            {

                /// <summary>
                /// Gets or sets a value indicating whether is downloaded.
                /// </summary>
                /// <value><c>true</c> if is downloaded; otherwise, <c>false</c>.</value>
                public bool IsDownloaded { get; set; }

                /// <summary>
                /// Gets or sets a value for last successful downlaod source.
                /// </summary>
                public string LastDownloadSource { get; set; }

                public DefaultDownloadInfo()
                {
                }

                public DefaultDownloadInfo(DownloadInfo downloadInfo)
                    : base(downloadInfo)
                {
                }

                /// <summary>
                /// Sum of file item sizes from the update JSON, set during the metadata pass.
                /// </summary>
                internal long TotalSize { get; set; }

                /// <summary>
                /// Gets or sets the file items.
                /// </summary>
                /// <value>The file items.</value>
                internal List<FileItem> FileItems { get; set; }

                /// <summary>
                /// Gets or sets the netmethod v2 JSON object.
                /// </summary>
                /// <value>The netmethod v2 json object.</value>
                internal JsonObject NetMethodV2JsonObject { get; set; }

                /// <summary>
                /// Gets or sets the update V3 JSON object.
                /// </summary>
                /// <value>The update v3 json object.</value>
                internal JsonObject UpdateV3JsonObject { get; set; }

                /// <summary>
                /// Gets or sets the prioritized list for all downloadable sources.
                /// </summary>
                internal List<Type> PrioritizedDownloadSources { get; set; }

                /// <summary>
                /// Connections per app, from net-method JSON or the configured plain HTTP default,
                /// passed to both source types.
                /// </summary>
                internal int ParallelDownloadCount { get; set; }
            }
        }
    }
}
