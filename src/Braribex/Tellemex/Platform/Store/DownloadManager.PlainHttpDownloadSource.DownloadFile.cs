/*
 * Downloads the files of a plain HTTP download job from a list of CDN hosts, one file per call of
 * DownloadSingleFileFromCdnAsync. Each call retries across hosts and switches between ranged,
 * resumable chunk requests and whole-file requests until the file's size and MD5 hash check out.
 * Each attempt feeds byte counts into SetDownloadProgress, which keeps a shared running total and
 * throughput under one lock. Each failed attempt sends a BI event through ReportBiEvent, which
 * merges it into the job's template BI info. GetOrderedFileItems sets the order files are fetched
 * in, and the Utils part saves, loads and deletes download jobs as JSON ".bin" files in the cache
 * folder under a shared lock.
 */
#region Using Directives

using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Runtime;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Net;

#endregion

namespace Braribex.Tellemex.Platform.Store
{
    internal abstract partial class DownloadManager
    {
        public partial class PlainHttpDownloadSource : IDownloadSource
        {
            /// <summary>
            /// Download state for the plain HTTP source, built from a general DownloadInfo and
            /// extended with the file list, CDN hosts and BI template.
            /// </summary>
            public class PlainHttpDownloadInfo : DownloadInfo
            {
                /// <summary>
                /// Files to fetch; GetOrderedFileItems can reorder such a list by size.
                /// </summary>
                internal List<FileItem> FileItems { get; set; }

                /// <summary>
                /// Host list handed to NetMethodFileUrlHelper, which yields the URL for each
                /// attempt; when it runs out, the file fails.
                /// </summary>
                internal List<string> CdnHosts { get; set; }

                internal String LastDownloadSource { get; set; }

                /// <summary>
                /// Copies the shared fields through the base constructor; the members added here
                /// are left at their defaults (null or zero) until assigned.
                /// </summary>
                public PlainHttpDownloadInfo(DownloadInfo downloadInfo) : base(downloadInfo)
                {
                }

                /// <summary>
                /// Template for every BI event: ReportBiEvent copies it and overlays the event
                /// fields, and sends nothing while it is null.
                /// </summary>
                internal DownloadBiInfo DownloadBiInfo { get; set; }

                internal int ParallelDownloadCount { get; set; }
            }

            #region Variables

            /// <summary>
            /// Read once when the type is first used. A value of zero or less turns ranged
            /// downloads off; otherwise files larger than it are fetched in ranges of about this
            /// size.
            /// </summary>
            private static readonly long DownloadChunkSizeInBytes = DownloadConfig.GetDownloadPlainHttpChunkSizeInBytes();
            /// <summary>
            /// Size of the read buffer on both download paths; it is cast to int where used, so it
            /// has to fit in an int.
            /// </summary>
            private static readonly long DownloadBufferSizeInBytes = DownloadConfig.GetDownloadPlainHttpBufferSizeInBytes();
            /// <summary>
            /// Seconds the throughput stopwatch must run before SetDownloadProgress starts
            /// computing _bps; until then _bps keeps its previous value.
            /// </summary>
            private static readonly int DownloadBpsWarmUpInSec = DownloadConfig.GetDownloadPlainHttpBpsWarmUpInSec();

            /// <summary>
            /// Times the throughput measurement; its elapsed milliseconds also fill the Duration of
            /// each BI event.
            /// </summary>
            private readonly Stopwatch _bpsStopwatch = new Stopwatch();

            /// <summary>
            /// Guards _appProgressSize, _bpsTotalBytesRead and _bps so that updates from different
            /// calls of SetDownloadProgress do not interleave.
            /// </summary>
            private readonly object _appProgressLock = new object();

            #endregion

            #region Private Methods

            /// <summary>
            /// Downloads one file and returns Success, Cancel or an error status, with BI details
            /// attached to some failures. Each pass of the outer loop is one attempt: pick a URL,
            /// download in ranges or in one request, then check size and MD5. A failed check or a
            /// caught exception reports a BI event and starts another pass. The loop ends only on
            /// success, cancellation, disk full, no internet after a connection error, or when the
            /// URL helper has no hosts left.
            /// </summary>
            private async Task<OperationResult<DownloadBiInfo>> DownloadSingleFileFromCdnAsync(FileItem fileItem,
                CancellationTokenSource innerCancellationTokenSource, CancellationToken combinedCancellationToken)
            {
                // RelPath comes from the job data, so the combined path is checked below before
                // anything is written.
                var filePath = Path.Combine(_downloadInfo.FolderPath, fileItem.RelPath);

                if (combinedCancellationToken.IsCancellationRequested)
                {
                    return DownloadStatus.Cancel;
                }

                // Refuses a path that resolves outside the download folder, for example a RelPath
                // containing "..", instead of retrying.
                if (!IsPathInsideFolder(_downloadInfo.FolderPath, filePath))
                {
                    Logger.GetInstance(typeof(PlainHttpDownloadSource)).Error(
                        "Cdn download single file terminated error, file path is outside of the download folder, cancel other tasks. "
                        + $"FilePath: {filePath} Size: {fileItem.Size}.");
                    // Cancels the inner source passed in, then returns. Every failure that ends
                    // this method without a cancel status does the same.
                    innerCancellationTokenSource.Cancel();

                    return DownloadStatus.InternalError;
                }

                // Also seeds retStatus, which the loop reads at the top of each pass; on the first
                // pass it holds this successful result.
                var retStatus = Utils.CreateDirectoryIfNecessary(filePath);
                if (!retStatus.Success)
                {
                    Logger.GetInstance(typeof(PlainHttpDownloadSource)).Error(
                        "Cdn download single file terminated error when creating directory, cancel other tasks. "
                        + $"FilePath: {filePath} Size: {fileItem.Size} Error: {retStatus.Status} Exception: {retStatus.Exception}.");
                    innerCancellationTokenSource.Cancel();

                    // Passes the directory error on as this file's result.
                    return new OperationResult<DownloadBiInfo>(retStatus);
                }

                // Skip empty file.
                if (fileItem.Size == 0)
                {
                    // A zero-byte file needs no request. It is created, or truncated to empty, and
                    // counted as done with no hash check and no progress update.
                    try
                    {
                        // Create (or overwrite) file
                        using (File.Create(filePath))
                        {
                        }

                        Logger.GetInstance(typeof(PlainHttpDownloadSource)).Info(
                            $"Cdn download single file completed (empty file). FilePath: {filePath} Size: {fileItem.Size}.");
                        return DownloadStatus.Success;
                    }
                    catch (Exception ex)
                    {
                        Logger.GetInstance(typeof(PlainHttpDownloadSource)).Error(
                            "Cdn download single file terminated error when creating empty file, cancel other tasks. "
                            + $"FilePath: {filePath} Size: {fileItem.Size} Error: {DownloadStatus.InternalError} Exception: {ex}.");

                        innerCancellationTokenSource.Cancel();

                        return new OperationResult<DownloadBiInfo>(DownloadStatus.InternalError, ex);
                    }
                }

                // Counts attempts, for the logs only.
                var trial = 0;
                // Empty until the first pass asks the URL helper for a URL.
                var fileUrl = string.Empty;

                var fileUrlHelper = new Utils.NetMethodFileUrlHelper(_downloadInfo.CdnHosts);
                // True only for files larger than a positive chunk size. The loop reassigns it on
                // each pass, so the first attempt on a host is ranged and a retry on the same host
                // is a whole-file request.
                var downloadWithRangeRequest = DownloadChunkSizeInBytes > 0 && fileItem.Size > DownloadChunkSizeInBytes;

                // Details of the latest response, exception and URL, copied into BI events; the
                // first three are cleared at the start of each attempt.
                var lastHttpResponse = string.Empty;
                var lastHttpStatus = string.Empty;
                var lastException = string.Empty;
                var lastFileUrl = string.Empty;

                while (true)
                {
                    try
                    {
                        if (combinedCancellationToken.IsCancellationRequested)
                        {
                            return DownloadStatus.Cancel;
                        }

                        // && binds tighter than ||, so this stops on disk full in any case, but on
                        // a connection error only when no internet is available; other errors go
                        // on to retry.
                        if (retStatus?.Status == DownloadStatus.OutOfFreeSpaceError ||
                            retStatus?.Status == DownloadStatus.ServerConnectionError &&
                            !NetworkInterface.IsInternetAvailable())
                        {
                            var strError = retStatus?.Status == DownloadStatus.OutOfFreeSpaceError
                                ? "disk full!"
                                : "no internet!";
                            Logger.GetInstance(typeof(WebService)).Error($"Error: {strError} DestPath: {filePath} " +
                                                                         $"Size: {fileItem.Size} Last trial: {trial} " +
                                                                         $"Last error: {retStatus.Status} Last exception: {retStatus.Exception}");

                            innerCancellationTokenSource.Cancel();

                            // Returns the stop reason together with BI details of the last failed
                            // attempt.
                            return new OperationResult<DownloadBiInfo>(retStatus)
                            {
                                RetValue = new DownloadBiInfo(DownloadBiEvent.DownloadProgressErrorContinued)
                                {
                                    ServerResponse = lastHttpResponse,
                                    StatusCode = lastHttpStatus,
                                    CallStack = lastException,
                                    ErrorCode = retStatus.Status,
                                    Url = lastFileUrl,
                                    FileSize = fileItem.Size,
                                    ProgressSize = _appProgressSize,
                                }
                            };
                        }

                        // Handing-off to next url
                        if (!downloadWithRangeRequest || string.IsNullOrEmpty(fileUrl))
                        {
                            // A new URL is taken when the last attempt was whole-file or there is
                            // no URL yet. For a large file on hosts A and B, the passes run A
                            // ranged, A whole-file, B ranged, B whole-file, and then the helper
                            // runs dry. A small file moves to the next host on every pass.
                            fileUrl = fileUrlHelper.GetNextUrl(fileItem.Url);
                            if (string.IsNullOrEmpty(fileUrl))
                            {
                                Logger.GetInstance(typeof(PlainHttpDownloadSource)).Error(
                                    "Cdn download single file terminated error (run out of Cdn hosts). "
                                    + $"FilePath: {filePath} Size: {fileItem.Size} Last trial: {trial} Last error: {retStatus.Status} Last exception: {retStatus.Exception}.");
                                innerCancellationTokenSource.Cancel();

                                // A successful retStatus here means no attempt has failed, for
                                // example with an empty host list on the first pass, so
                                // InternalError is returned instead.
                                if (retStatus.Success)
                                {
                                    return DownloadStatus.InternalError;
                                }

                                return new OperationResult<DownloadBiInfo>(retStatus)
                                {
                                    RetValue = new DownloadBiInfo(DownloadBiEvent.DownloadProgressErrorContinued)
                                    {
                                        ServerResponse = lastHttpResponse,
                                        StatusCode = lastHttpStatus,
                                        CallStack = lastException,
                                        ErrorCode = retStatus.Status,
                                        Url = lastFileUrl,
                                        FileSize = fileItem.Size,
                                        ProgressSize = _appProgressSize,
                                    }
                                };
                            }

                            // Recomputed because the else branch may have turned it off for the
                            // previous host.
                            downloadWithRangeRequest =
                                DownloadChunkSizeInBytes > 0 && fileItem.Size > DownloadChunkSizeInBytes;
                        }
                        else
                        {
                            // Retries on the same host as a single whole-file request instead of
                            // ranges.
                            downloadWithRangeRequest = false;
                        }

                        // Recorded before the request so that exceptions and BI events name the
                        // URL of this attempt.
                        lastFileUrl = fileUrl;
                        trial += 1;
                        lastHttpResponse = string.Empty;
                        lastHttpStatus = string.Empty;
                        lastException = string.Empty;

                        // Downloading 
                        if (!downloadWithRangeRequest)
                        {
                            Logger.GetInstance(typeof(PlainHttpDownloadSource)).Info(
                                $"Cdn download single file started. FilePath: {filePath} Size: {fileItem.Size} FileUrl: {fileUrl} Range: false Trial: {trial}.");

                            // Whole-file path: one GET, written over any existing file, then
                            // verified.
                            using (var request = new HttpRequestMessage(HttpMethod.Get, fileUrl))
                            {
                                // For reporting BI error event with meaningful size
                                request.Headers.Add("X-BRARIBEX-Expected-File-Size", fileItem.Size.ToString());

                                // ResponseHeadersRead returns once the headers arrive, so the body
                                // is streamed to disk instead of being buffered in memory.
                                using (var response = await WebService.HttpClientInstance.SendAsync(request,
                                               HttpCompletionOption.ResponseHeadersRead, combinedCancellationToken).ConfigureAwait(false))
                                {
                                    if (combinedCancellationToken.IsCancellationRequested)
                                    {
                                        return DownloadStatus.Cancel;
                                    }

                                    // Kept for BI events even when the status check below fails.
                                    lastHttpResponse = response.Headers.ToString();
                                    lastHttpStatus = response.StatusCode.ToString();

                                    // A non-success status is thrown so that the catch below maps
                                    // it to a status, reports it and retries.
                                    if (!response.IsSuccessStatusCode)
                                    {
                                        throw new HttpStatusErrorException(response.StatusCode,
                                            $"Cdn_v1 download without range-request server response error. HttpStatusCode: {response.StatusCode} Url: {fileUrl}");
                                    }

                                    // FileMode.Create truncates any partial data left by an
                                    // earlier ranged attempt.
                                    using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                    using (var fileStream =
                                           new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite))
                                    {
                                        stream.CopyTo(fileStream, combinedCancellationToken, 0, (int)DownloadBufferSizeInBytes);
                                    }
                                }
                            }

                            if (combinedCancellationToken.IsCancellationRequested)
                            {
                                return DownloadStatus.Cancel;
                            }

                            // Verify file after downloading
                            retStatus = await Utils.IsFileFullyDownloadedAsync(filePath, fileItem.Size, fileItem.Hash,
                                HashAlgorithm.MD5, combinedCancellationToken).ConfigureAwait(false);
                            // A size or hash mismatch is not fatal: the BI event is sent and the
                            // next pass moves on to the next host.
                            if (!retStatus.Success)
                            {
                                Logger.GetInstance(typeof(PlainHttpDownloadSource)).Error(
                                    "Cdn download single file error when checking hash after downloading. "
                                    + $"FilePath: {filePath} Size: {fileItem.Size} FileUrl: {fileUrl} Range: false Trial: {trial} "
                                    + $"Error: {retStatus.Status} Exception: {retStatus.Exception}.");

                                var downloadBiInfo =
                                    new DownloadBiInfo(DownloadBiEvent.DownloadProgressErrorContinued)
                                    {
                                        ServerResponse = lastHttpResponse,
                                        StatusCode = lastHttpStatus,
                                        CallStack = retStatus.Exception?.ToString(),
                                        ErrorCode = retStatus.Status,
                                        Url = lastFileUrl,
                                        FileSize = fileItem.Size,
                                        ProgressSize = _appProgressSize,
                                    };
                                ReportBiEvent(downloadBiInfo);

                                continue;
                            }

                            // The whole file is counted only after it passes the check, so
                            // progress jumps by its full size at once.
                            SetDownloadProgress(fileItem.Size, true, true);

                            Logger.GetInstance(typeof(PlainHttpDownloadSource)).Info(
                                $"Cdn download single file completed. FilePath: {filePath} Size: {fileItem.Size} FileUrl: {fileUrl} Range: false Trial: {trial} " +
                                $"Bps: {_bps}.");

                            return DownloadStatus.Success;
                        }

                        // Resuming
                        var progressSize = 0L;
                        // The resume point is whatever the file already holds on disk, from
                        // earlier attempts or runs.
                        if (File.Exists(filePath))
                        {
                            progressSize = new FileInfo(filePath).Length;
                        }

                        Logger.GetInstance(typeof(PlainHttpDownloadSource)).Info(
                            $"Cdn download single file started. FilePath: {filePath} Size: {progressSize}/{fileItem.Size} FileUrl: {fileUrl} Range: true Trial: {trial}.");

                        // Starts at -1 so the loop below runs at least once.
                        var totalBytesRead = -1L;
                        // Set when a chunk's byte count does not match the request. It breaks out
                        // of both loops and leads to a whole-file retry on the same host.
                        var errorHappened = false;
                        // One pass per range request.
                        while (progressSize < fileItem.Size && totalBytesRead != 0)
                        {
                            using (var request = new HttpRequestMessage(HttpMethod.Get, fileUrl))
                            {
                                // Range ends are inclusive, so each chunk is the chunk size plus 1
                                // bytes, and a tail no bigger than one chunk is merged into the
                                // last request. For example, with a size of 250 and a chunk of
                                // 100, the first range is 0-100 (101 bytes). From offset 101, an
                                // end of 201 would leave 49 bytes, which is at most 100, so the
                                // range becomes 101-249 (149 bytes).
                                var rangeEnd = progressSize + DownloadChunkSizeInBytes;
                                if (rangeEnd >= fileItem.Size || fileItem.Size - rangeEnd <= DownloadChunkSizeInBytes)
                                {
                                    rangeEnd = fileItem.Size - 1;
                                }

                                var expectedBytes = rangeEnd - progressSize + 1;

                                // The range itself decides the bytes sent; the custom header below
                                // carries this request's byte count rather than the file size.
                                request.Headers.Range = new RangeHeaderValue(progressSize, rangeEnd);
                                // For reporting BI error event with meaningful size
                                request.Headers.Add("X-BRARIBEX-Expected-File-Size", expectedBytes.ToString());

                                using (var response =
                                       await WebService.HttpClientInstance.SendAsync(request,
                                           HttpCompletionOption.ResponseHeadersRead, combinedCancellationToken).ConfigureAwait(false))
                                {
                                    if (combinedCancellationToken.IsCancellationRequested)
                                    {
                                        return DownloadStatus.Cancel;
                                    }

                                    lastHttpResponse = response.Headers.ToString();
                                    lastHttpStatus = response.StatusCode.ToString();

                                    if (!response.IsSuccessStatusCode)
                                    {
                                        throw new HttpStatusErrorException(response.StatusCode,
                                            $"Cdn_v1 download with range-request [{progressSize}-{rangeEnd}] server response error. HttpStatusCode: {response.StatusCode} Url: {fileUrl}");
                                    }

                                    // A server that ignores the Range header answers 200 with the
                                    // whole body. Progress already counted for this file is taken
                                    // back and writing restarts at offset 0.
                                    if (response.StatusCode == HttpStatusCode.OK)
                                    {
                                        Logger.GetInstance(typeof(PlainHttpDownloadSource)).Debug(
                                            $"Cdn download single file expected range: {progressSize}-{rangeEnd} but server response 200-OK, so expected range changed to 0-{fileItem.Size}. " +
                                            $"FilePath: {filePath} Size: {progressSize}/{fileItem.Size} FileUrl: {fileUrl} Trial: {trial}.");

                                        // For a resume at 101 of 250 bytes, 101 is subtracted from
                                        // the total and the expected count becomes 250.
                                        SetDownloadProgress(-1 * progressSize, false, false);

                                        progressSize = 0L;
                                        expectedBytes = fileItem.Size;
                                    }

                                    using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                    using (var fileStream = new FileStream(filePath, FileMode.OpenOrCreate,
                                               FileAccess.ReadWrite))
                                    {
                                        // Truncates anything past the resume point, such as a
                                        // partly written chunk, so the file always ends where this
                                        // chunk begins.
                                        fileStream.SetLength(progressSize);
                                        fileStream.Seek(progressSize, SeekOrigin.Begin);

                                        var buffer = new byte[DownloadBufferSizeInBytes];
                                        // Counts bytes of this chunk only; progressSize keeps the
                                        // file offset.
                                        totalBytesRead = 0;
                                        while (true)
                                        {
                                            var bytesRead = stream.Read(buffer, 0, buffer.Length);
                                            if (combinedCancellationToken.IsCancellationRequested)
                                            {
                                                return DownloadStatus.Cancel;
                                            }

                                            // Checked after each read but before the write, so the
                                            // count compared is what has been written so far. A
                                            // short body ends with bytesRead 0 below
                                            // expectedBytes; a body longer than expected is caught
                                            // on the read after the total passes expectedBytes.
                                            if (bytesRead == 0 || totalBytesRead > expectedBytes)
                                            {
                                                // Exactly the requested number of bytes arrived, so
                                                // the chunk is complete.
                                                if (totalBytesRead == expectedBytes)
                                                {
                                                    break;
                                                }

                                                errorHappened = true;

                                                // Takes this file's bytes up to the current offset
                                                // back out of the shared progress total before the
                                                // retry.
                                                SetDownloadProgress(-1 * progressSize, false, false);

                                                Logger.GetInstance(typeof(PlainHttpDownloadSource)).Debug(
                                                    $"Cdn download single file totalBytesRead: {totalBytesRead} != expectedBytes: {expectedBytes} " +
                                                    $"FilePath: {filePath} Size: {progressSize}/{fileItem.Size} FileUrl: {fileUrl} Trial: {trial}.");

                                                // This status is neither disk-full nor
                                                // connection-related, so the check at the top of the
                                                // next pass does not stop on it.
                                                retStatus = DownloadStatus.ServerResponseUnexpectedSizeError;

                                                var downloadBiInfo =
                                                    new DownloadBiInfo(DownloadBiEvent.DownloadProgressErrorContinued)
                                                    {
                                                        ServerResponse = lastHttpResponse,
                                                        StatusCode = lastHttpStatus,
                                                        ErrorCode = retStatus.Status,
                                                        Url = lastFileUrl,
                                                        FileSize = fileItem.Size,
                                                        ProgressSize = _appProgressSize,
                                                    };
                                                ReportBiEvent(downloadBiInfo);
                                                break;
                                            }

                                            fileStream.Write(buffer, 0, bytesRead);

                                            totalBytesRead += bytesRead;

                                            progressSize += bytesRead;

                                            // Ranged downloads report progress per buffer, unlike
                                            // the whole-file path.
                                            SetDownloadProgress(bytesRead, true, true);
                                        }

                                        if (errorHappened)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // Goes to the next pass, where the else branch keeps the URL and switches
                        // to a whole-file request.
                        if (errorHappened)
                        {
                            continue;
                        }

                        // Verify file after downloading
                        retStatus = await Utils.IsFileFullyDownloadedAsync(filePath, fileItem.Size, fileItem.Hash,
                            HashAlgorithm.MD5, combinedCancellationToken).ConfigureAwait(false);
                        // Handled as in the whole-file path, but the retry after this is a
                        // whole-file request on the same host.
                        if (!retStatus.Success)
                        {
                            Logger.GetInstance(typeof(PlainHttpDownloadSource)).Error(
                                "Cdn download single file error. "
                                + $"FilePath: {filePath} Size: {progressSize}/{fileItem.Size} FileUrl: {fileUrl} Range: true Trial: {trial} "
                                + $"Error: {retStatus.Status} Exception: {retStatus.Exception}.");

                            var downloadBiInfo =
                                new DownloadBiInfo(DownloadBiEvent.DownloadProgressErrorContinued)
                                {
                                    ServerResponse = lastHttpResponse,
                                    StatusCode = lastHttpStatus,
                                    CallStack = retStatus.Exception?.ToString(),
                                    ErrorCode = retStatus.Status,
                                    Url = lastFileUrl,
                                    FileSize = fileItem.Size,
                                    ProgressSize = _appProgressSize,
                                };
                            ReportBiEvent(downloadBiInfo);

                            continue;
                        }

                        Logger.GetInstance(typeof(PlainHttpDownloadSource)).Info(
                            $"Cdn download single file completed. FilePath: {filePath} Size: {progressSize}/{fileItem.Size} FileUrl: {fileUrl} Range: true Trial: {trial} " +
                            $"Bps: {_bps}.");

                        return DownloadStatus.Success;
                    }
                    catch (Exception ex)
                    {
                        // A cancelled token can surface here as an exception from SendAsync or the
                        // stream; it is returned as Cancel with no BI event.
                        if (combinedCancellationToken.IsCancellationRequested)
                        {
                            Logger.GetInstance(typeof(PlainHttpDownloadSource))
                                .Info("IsCancellationRequested in Exception.. FilePath: " + filePath);

                            return DownloadStatus.Cancel;
                        }

                        // The mapped status drives the stop check at the top of the next pass, for
                        // example disk full.
                        retStatus = Utils.DownloadErrorToOperationResult(ex, combinedCancellationToken);
                        lastException = ex.ToString();
                        lastFileUrl = fileUrl;

                        Logger.GetInstance(typeof(PlainHttpDownloadSource)).Error(
                            "Cdn download single file caught Exception. "
                            + $"FilePath: {filePath} Size: {fileItem.Size} FileUrl: {fileUrl} Range: {downloadWithRangeRequest} Trial: {trial} "
                            + $"Error: {retStatus.Status} Exception: {ex}.");
                        var downloadBiInfo =
                            new DownloadBiInfo(DownloadBiEvent.DownloadProgressErrorContinued)
                            {
                                ServerResponse = lastHttpResponse,
                                StatusCode = lastHttpStatus,
                                CallStack = lastException,
                                ErrorCode = retStatus.Status,
                                Url = lastFileUrl,
                                FileSize = fileItem.Size,
                                ProgressSize = _appProgressSize,
                            };
                        // There is no return here, so the loop retries.
                        ReportBiEvent(downloadBiInfo);
                    }
                } // while (true)
            }
            #endregion

            #region Private Static Methods

            /// <summary>
            /// Resolves both paths and requires the file path to start with the folder plus a
            /// trailing separator, ignoring case. The separator stops a sibling such as "/dl2/x"
            /// from matching the folder "/dl", and it also rejects the folder itself. An empty
            /// folder means the working directory, and any exception from path resolution counts as
            /// outside.
            /// </summary>
            private static bool IsPathInsideFolder(string folderPath, string filePath)
            {
                try
                {
                    var baseFullPath = Path.GetFullPath(string.IsNullOrEmpty(folderPath) ? "." : folderPath);
                    if (!baseFullPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        baseFullPath += Path.DirectorySeparatorChar;
                    }

                    var fullPath = Path.GetFullPath(filePath);
                    return fullPath.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception)
                {
                    return false;
                }
            }

            /// <summary>
            /// Orders the job's files by size according to the configured rule; an empty list gives
            /// an empty list.
            /// </summary>
            private static List<FileItem> GetOrderedFileItems(List<FileItem> originItems)
            {
                List<FileItem> fileItems;
                
                var downloadPlainHttpFileOrderRule = DownloadConfig.GetDownloadPlainHttpFileOrder();
                switch(downloadPlainHttpFileOrderRule)
                {
                    case 1: // Ascending order
                        fileItems = originItems.OrderBy(fileItem => fileItem.Size).ToList();
                        break;

                    // With sizes 1,2,3,4,5, even i takes from the front and odd i from the back,
                    // giving 1,5,2,4,3.
                    case 2: // Alternating order: the smallest file downloaded first, the largest file downloaded next.
                        var orderedFileItems = originItems.OrderBy(fileItem => fileItem.Size).ToList();
                        var count = orderedFileItems.Count;
                        fileItems = new List<FileItem>();
                        for (var i = 0; i < count; i++)
                        {
                            fileItems.Add(i % 2 == 0 ? orderedFileItems.ElementAt(i/2) : orderedFileItems.ElementAt(count - i/2 -1));
                        }
                        break;

                    // Any other configured value, including zero, falls here.
                    default: // Descending order
                        fileItems = originItems.OrderByDescending(fileItem => fileItem.Size).ToList();
                        break;
                }

                return fileItems;
            }

            #endregion

            #region Private Methods

            /// <summary>
            /// Adds a byte delta to the shared progress total, and optionally to the throughput
            /// sample; a negative delta rolls progress back. After the warm-up, throughput is
            /// counted bytes over elapsed stopwatch seconds, so 50,000,000 bytes after 10 s gives
            /// 5,000,000 bytes per second. Progress is reported after the lock is released, with
            /// the current total and _bps.
            /// </summary>
            private void SetDownloadProgress(long increaseInBytes, bool updateBps, bool reportProgress)
            {
                lock (_appProgressLock)
                {
                    _appProgressSize += increaseInBytes;

                    if (updateBps)
                    {
                        _bpsTotalBytesRead += increaseInBytes;
                        if (_bpsStopwatch.Elapsed.TotalSeconds >= DownloadBpsWarmUpInSec)
                        {
                            _bps = (long)(_bpsTotalBytesRead/_bpsStopwatch.Elapsed.TotalSeconds);
                        }
                    }
                }

                if (reportProgress)
                {
                    _downloadProgressListener?.Report(new ProgressInfo(null, _appProgressSize, 0, _bps));
                }
            }

            /// <summary>
            /// Sends a BI error event carrying only the status and the exception text, which is
            /// empty when there is no exception.
            /// </summary>
            private void ReportBiErrorEvent(OperationResult operationResult)
            {
                var downloadBiInfo =
                    new DownloadBiInfo(DownloadBiEvent.DownloadProgressErrorContinued)
                    {
                        ErrorCode = operationResult.Status, CallStack = operationResult.Exception?.ToString()??""
                    };
                ReportBiEvent(downloadBiInfo);
            }

            /// <summary>
            /// Sends nothing when the job has no BI template. Otherwise it copies the template and
            /// lays this event's fields over it, turning null strings into empty ones and taking
            /// Duration from the stopwatch. The result is serialized into the extras of a
            /// DownloadBiEvent for the event listener.
            /// </summary>
            private void ReportBiEvent(DownloadBiInfo downloadBiInfo)
            {
                if (_downloadInfo?.DownloadBiInfo == null)
                {
                    return;
                }

                var fullBiInfo = new DownloadBiInfo(_downloadInfo.DownloadBiInfo)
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
                _downloadEventListener?.Report(new EventInfo(null, _downloadIdentity, DownloadEvent.DownloadBiEvent,
                    null, Utils.GetSerializedBiExtras(fullBiInfo)));
            }
            #endregion
        }

        public partial class Utils
        {
            /// <summary>
            /// Writes a download job as JSON to "&lt;downloadId&gt;.bin" in the cache folder,
            /// replacing any earlier file, and logs the time taken. Serialization, directory
            /// creation and the write all run under CacheLock so they do not interleave with loads
            /// or deletes. Any exception is logged and turned into an error status instead of being
            /// thrown.
            /// </summary>
            public static OperationResult SerializeDownloadJob<T>(string downloadId, T downloadJob)
            {
                var strError =
                    "DownloadId: " + downloadId + " " +
                    "T: " + typeof(T).FullName;

                try
                {
                    var startTime = DateTime.UtcNow;
                    Logger.GetInstance(typeof(Utils)).Info("Started. " + strError);

                    lock (CacheLock)
                    {
                        var jsonString = JsonFactory.GetInstance().SerializeObject(downloadJob);

                        var filePath = Path.Combine(DownloadConfig.DownloadCacheFolder, downloadId + ".bin");

                        // If the folder cannot be made, the write below throws and the catch maps
                        // the exception.
                        CreateDirectoryIfNecessary(filePath);

                        File.WriteAllText(filePath, jsonString);
                    }

                    Logger.GetInstance(typeof(Utils)).Info(
                        "Success. " + strError + " Time: " + DateTime.UtcNow.Subtract(startTime).TotalMilliseconds +
                        " ms");

                    return DownloadStatus.Success;
                }
                catch (Exception ex)
                {
                    var operationResult = DownloadErrorToOperationResult(ex);
                    Logger.GetInstance(typeof(Utils)).Error(
                        "Exception. Error: " + operationResult.Status + " Exception: " + ex + " " + strError);
                    return operationResult;
                }
            }

            /// <summary>
            /// Loads a job saved by SerializeDownloadJob. Paths not ending in ".bin", missing files
            /// and JSON that parses to null all give InternalError. Exceptions, including the one a
            /// null path raises, become an error status through DownloadErrorToOperationResult.
            /// </summary>
            public static OperationResult<T> DeserializeDownloadJob<T>(string filePath)
            {
                var strError = "FilePath: " + filePath;

                Logger.GetInstance(typeof(Utils)).Info("Started. " + strError);

                try
                {
                    if (!filePath.EndsWith(".bin"))
                    {
                        return DownloadStatus.InternalError;
                    }

                    var startTime = DateTime.UtcNow;

                    T downloadJob;
                    // The existence check, read and parse share one lock so that a save or delete
                    // through the other methods cannot change the file in between.
                    lock (CacheLock)
                    {
                        if (!File.Exists(filePath))
                        {
                            return DownloadStatus.InternalError;
                        }

                        string jsonString;
                        jsonString = File.ReadAllText(filePath);
                        downloadJob = JsonFactory.GetInstance().DeserializeObject<T>(jsonString);
                    }

                    if (downloadJob == null)
                    {
                        Logger.GetInstance(typeof(Utils)).Error("Json parsing error. Error: " + DownloadStatus.InternalError + " " + strError);
                        return DownloadStatus.InternalError;
                    }

                    Logger.GetInstance(typeof(Utils)).Info("Success. " +
                                                           strError +
                                                           " Time: " +
                                                           DateTime.UtcNow.Subtract(startTime).TotalMilliseconds +
                                                           " ms");

                    return new OperationResult<T>(downloadJob);
                }
                catch (Exception ex)
                {
                    var operationResult = new OperationResult<T>(DownloadErrorToOperationResult(ex));
                    Logger.GetInstance(typeof(Utils)).Error(
                        "Exception. Error: " + operationResult.Status + " Exception: " + ex + " " + strError);
                    return operationResult;
                }
            }

            /// <summary>
            /// Deletes the cached job file under CacheLock. A missing file counts as success, and
            /// only an exception gives an error status.
            /// </summary>
            public static OperationResult DeleteCachedDownloadJob(string downloadId)
            {
                try
                {
                    var filePath = Path.Combine(DownloadConfig.DownloadCacheFolder, downloadId + ".bin");

                    Logger.GetInstance(typeof(Utils)).Info("Try delete path: " + filePath);

                    lock (CacheLock)
                    {
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                            Logger.GetInstance(typeof(Utils)).Info("Success: " + filePath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(Utils)).Error(
                        "Exception: " + ex);
                    return DownloadErrorToOperationResult(ex);
                }

                return DownloadStatus.Success;
            }
        }
    }
}
