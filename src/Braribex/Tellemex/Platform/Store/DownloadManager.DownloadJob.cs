/*
 * Base class for a download job. Its internal methods are thin wrappers over abstract On* hooks
 * that subclasses implement. Subclasses raise events through DownloadEventReporter, which routes
 * them to DownloadEventMiddleware. The middleware clears the downloading flag on a cancelled,
 * completed or terminal-error event, then forwards the event to the outside reporter. The flag is
 * set only through SetIsDownload and decides whether Stop calls OnStop at all.
 */
using Braribex.Tellemex.Platform.Identity;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Braribex.Tellemex.Platform.Store
{
    internal abstract partial class DownloadManager
    {
        public abstract class DownloadJob
        {
            /// <summary>
            /// Filled in by the constructor that takes a list. The parameterless constructor leaves
            /// it null.
            /// </summary>
            public string DownloadId { get; set; } = null;

            protected IProgress<EventInfo> DownloadEventReporter = null;
            protected IProgress<ProgressInfo> DownloadProgressReporter = null;
            protected IDownloadSource CurrentDownloadSource = null;

            /// <summary>
            /// This is the external listener. Subclasses never see it directly and report through
            /// DownloadEventReporter instead.
            /// </summary>
            private IProgress<EventInfo> _downloadEventReporter = null;
            private bool _isDownloadingFlag = false;

            protected DownloadJob()
            {
                // Progress<T> runs the handler through the SynchronizationContext captured here,
                // or on the thread pool if there is none. The flag is therefore cleared after
                // Report returns, not during it.
                DownloadEventReporter = new Progress<EventInfo>(DownloadEventMiddleware);
            }

            private void DownloadEventMiddleware(EventInfo eventInfo)
            {
                if (eventInfo.DownloadEvent == DownloadEvent.DownloadCancelled
                    || eventInfo.DownloadEvent == DownloadEvent.DownloadCompleted
                    || eventInfo.DownloadEvent == DownloadEvent.DownloadTerminatedError)
                {
                    _isDownloadingFlag = false;
                }

                // The flag is updated before forwarding. If no outside reporter has been set, the
                // event is dropped, but the flag change still happens.
                _downloadEventReporter?.Report(eventInfo);
            }

            internal void SetDownloadEventReporter(IProgress<EventInfo> downloadEventReporter)
            {
                _downloadEventReporter = downloadEventReporter;
            }

            internal void SetDownloadProgressReporter(IProgress<ProgressInfo> downloadProgressReporter)
            {
                DownloadProgressReporter = downloadProgressReporter;
            }

            internal Task StartAsync(AccountProxy accountProxy)
            {
                return OnStartAsync(accountProxy);
            }

            /// <summary>
            /// Does nothing unless the job is marked as downloading. A job whose flag was never
            /// set, or was already cleared by a terminal event, gets no OnStop call.
            /// </summary>
            internal void Stop()
            {
                if (_isDownloadingFlag)
                {
                    OnStop();
                }
            }

            internal void ResetDownloadInfos(List<DownloadInfo> downloadInfos)
            {
                OnResetDownloadInfos(downloadInfos);
            }

            internal List<DownloadInfo> GetDownloadInfos()
            {
                return OnGetDownloadInfos();
            }

            internal bool IsDownloading()
            {
                return _isDownloadingFlag;
            }

            internal void SetIsDownload(bool isDownloading)
            {
                _isDownloadingFlag = isDownloading;
            }

            internal bool IsCompleted()
            {
                return OnIsCompleted();
            }

            protected DownloadJob(List<DownloadInfo> downloadInfos)
            {
                DownloadEventReporter = new Progress<EventInfo>(DownloadEventMiddleware);
                // Only RetValue is kept. Whatever else CreateDownloadId returns is not checked
                // here.
                DownloadId = Utils.CreateDownloadId(downloadInfos).RetValue;
            }

            protected abstract Task OnStartAsync(AccountProxy accountProxy);

            protected abstract void OnStop();

            protected abstract void OnResetDownloadInfos(List<DownloadInfo> downloadInfos);

            protected abstract List<DownloadInfo> OnGetDownloadInfos();

            protected abstract bool OnIsCompleted();

            /// <summary>
            /// Returns false on success without reporting anything. On failure it reports a
            /// terminal event and returns true. A cancelled result becomes DownloadCancelled
            /// carrying a Success status, and any other failure becomes DownloadTerminatedError
            /// carrying the original result. Both are terminal, so the middleware also clears the
            /// downloading flag.
            /// </summary>
            protected bool OnErrorHandled(OperationResult retStatus)
            {
                if (retStatus.Success)
                {
                    return false;
                }

                DownloadEventReporter?.Report(retStatus.Cancel
                    ? new EventInfo(DownloadId, null, DownloadEvent.DownloadCancelled,
                                    (OperationResult)DownloadStatus.Success, null)
                    : new EventInfo(DownloadId, null, DownloadEvent.DownloadTerminatedError, retStatus,
                                    null));
                return true;
            }
        }
    }
}
