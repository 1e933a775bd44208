/*
 * Fetches JSON from the store's net method and file list services and downloads single app files
 * from CDN targets, all through one shared HttpClient. GetNetMethodV2Async and GetFileListAsync
 * only build a URL and pick retry settings from DownloadConfig, then hand off to
 * GetJsonObjectAsync. That method sends the access token, retries failed calls after a delay and
 * turns every outcome into an OperationResult. DownloadFile walks the URLs derived from the CDN
 * targets, streams each body to disk, verifies size and hash, and reports bytes and per-attempt
 * telemetry through the caller's callbacks. A failure that ends the whole file, not just one
 * attempt, cancels the caller's inner token source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Store
{
    internal abstract partial class DownloadManager
    {
        /// <summary>
        /// One way of getting an app's files into its folder (plain files or zipped chunks).
        /// </summary>
        public interface IDownloadSource
        {
            Task<OperationResult<DownloadBiInfo>> StartAsync(DownloadInfo downloadInfo,
                IProgress<ProgressInfo> downloadProgressListener, IProgress<EventInfo> downloadEventListener,
                CancellationToken outerCancellationToken);
        }

        public partial class WebService
        {
            /// <summary>
            /// One client for every download request, with the long download timeout.
            /// </summary>
            internal static readonly HttpClient HttpClientInstance = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(FeatureFactory.Internal.StoreDownloadHttpClientTimeoutInSec)
            };

            /// <summary>
            /// Asks the net method service which CDN methods, targets and parallel count to use for
            /// the app. Same retry, auth and cancel rules as GetDownloadEssentialsV3Async.
            /// </summary>
            internal static Task<OperationResult<JsonObject>> GetNetMethodV2Async(string appId, AppBranch branch, AccountProxy accountProxy, CancellationToken cancellationToken)
            {
                // A null appId is sent as an empty value, and escaping keeps characters such as &
                // or spaces from breaking the query string.
                var url = DownloadConfig.GetNetMethodServiceV2UrlWith(branch) + "?appId=" + Uri.EscapeDataString(appId ?? string.Empty);
                return GetJsonObjectAsync(accountProxy, url, DownloadConfig.GetNetMethodConnectionRetryCount(),
                    DownloadConfig.GetNetMethodConnectionRetryIntervalInSec(), cancellationToken, "GetNetMethodV2Async");
            }

            /// <summary>
            /// Fetches the file list that "filesUrl" of the update answer names.
            /// </summary>
            internal static Task<OperationResult<JsonObject>> GetFileListAsync(AccountProxy accountProxy, string filesUrl, CancellationToken cancellationToken)
            {
                // DownloadConfig derives the service URL from the account and filesUrl, and the
                // request still carries the account's token.
                var url = DownloadConfig.GetFileListServiceUrlWith(accountProxy, filesUrl);
                return GetJsonObjectAsync(accountProxy, url, DownloadConfig.GetFileListConnectionRetryCount(),
                    DownloadConfig.GetFileListConnectionRetryIntervalInSec(), cancellationToken, "GetFileListAsync");
            }

            /// <summary>
            /// Makes up to retryCount GET attempts and waits sleepInterval seconds before each
            /// attempt after the first, so 3 and 2 give at most three requests with two 2-second
            /// waits. An HTTP error status or an exception moves on to the next attempt. A body
            /// that is not a JSON object returns ServerResponseError at once, without retrying.
            /// When attempts run out, the last failure is returned. The method argument only labels
            /// log lines.
            /// </summary>
            private static async Task<OperationResult<JsonObject>> GetJsonObjectAsync(AccountProxy accountProxy, string url, int retryCount, int sleepInterval, CancellationToken cancellationToken, string method)
            {
                // Every failed attempt overwrites this, so InternalError remains only when
                // retryCount is zero or less and no request is sent.
                OperationResult<JsonObject> failureResult = DownloadStatus.InternalError;
                for (var i = 0; i < retryCount; i++)
                {
                    try
                    {
                        if (i > 0)
                        {
                            // This check runs before the delay so that a cancel between attempts
                            // lands in the catch block, which reports Cancel instead of an error.
                            cancellationToken.ThrowIfCancellationRequested();
                            await Task.Delay(TimeSpan.FromSeconds(sleepInterval), cancellationToken).ConfigureAwait(false);
                        }

                        using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                        {
                            // The token is read again on every attempt, so a refresh requested
                            // after an auth failure can take effect on the retry.
                            request.Headers.Add("AuthKey", accountProxy.GetAccessToken());
                            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                            using (var response = await HttpClientInstance.SendAsync(request, cancellationToken).ConfigureAwait(false))
                            {
                                if (!response.IsSuccessStatusCode)
                                {
                                    // Only auth-key errors ask for a token refresh; other error
                                    // statuses retry with the same token.
                                    if (await Utils.IsAuthKeyError(response).ConfigureAwait(false))
                                    {
                                        accountProxy?.RequestTokenRefresh();
                                    }

                                    failureResult = new OperationResult<JsonObject>(DownloadStatus.ServerResponseError);
                                    Logger.GetInstance(typeof(WebService)).Error($"Http status error. StatusCode: {response.StatusCode} Url: {url}", method);
                                    continue;
                                }

                                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);
                                // A parse failure is treated as a server fault rather than a
                                // transient one, so it ends the loop instead of retrying.
                                if (jsonObject == null)
                                {
                                    Logger.GetInstance(typeof(WebService)).Error($"Json parsing error. Content: {content} Url: {url}", method);
                                    return DownloadStatus.ServerResponseError;
                                }

                                Logger.GetInstance(typeof(WebService)).Info($"Success. Url: {url}", method);
                                return new OperationResult<JsonObject>(jsonObject);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // This covers the token check, the cancelled delay and a cancelled
                        // SendAsync alike: any exception seen after cancellation is reported as
                        // Cancel, never as a network error.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return DownloadStatus.Cancel;
                        }

                        // Other exceptions are mapped to a download status, and the loop goes on
                        // to the next attempt.
                        failureResult = new OperationResult<JsonObject>(Utils.DownloadErrorToOperationResult(e, cancellationToken));
                        Logger.GetInstance(typeof(WebService)).Error($"Exception. Error: {failureResult.Status} Exception: {e} Url: {url}", method);
                    }
                }

                return failureResult;
            }

            /// <summary>
            /// Downloads fileItem.Url from the CDN targets in turn into destFolder\RelPath and
            /// checks its size and hash. progress gets (bytes, updateBps, report); bytes of a
            /// failed attempt are taken back. A full disk cancels innerCancellationTokenSource.
            /// On success RetValue carries the URL used.
            /// </summary>
            internal static async Task<OperationResult<DownloadBiInfo>> DownloadFile(FileItem fileItem, string destFolder, List<string> cdnTargets,
                Action<long, bool, bool> progress, Action<DownloadBiInfo> reportBi,
                CancellationTokenSource innerCancellationTokenSource, CancellationToken cancellationToken)
            {
                // RelPath is placed under destFolder and its parent folders are created first.
                // Failing that is fatal for the whole download, so the inner source is cancelled
                // before returning.
                var filePath = Path.Combine(destFolder, fileItem.RelPath);
                OperationResult retStatus = Utils.CreateDirectoryIfNecessary(filePath);
                if (!retStatus.Success)
                {
                    innerCancellationTokenSource.Cancel();
                    return new OperationResult<DownloadBiInfo>(retStatus);
                }

                // The throttle interval and buffer size are read once per file, not once per
                // attempt.
                var sleepIntervalMs = DownloadConfig.GetDownloadPerBufferDownloadedSleepIntervalMs();
                var bufferSize = (int)DownloadConfig.GetDownloadPlainHttpBufferSizeInBytes();
                // GetNextUrl gives one candidate URL for fileItem.Url per call and null when none
                // remain, so each loop pass is one attempt against another target.
                var fileUrlHelper = new Utils.NetMethodFileUrlHelper(cdnTargets);
                DownloadBiInfo biInfo = null;
                string fileUrl;
                while ((fileUrl = fileUrlHelper.GetNextUrl(fileItem.Url)) != null)
                {
                    // This is reset on every attempt so that a failure takes back exactly the
                    // bytes this attempt reported.
                    var bytesWritten = 0L;
                    var lastHttpStatus = string.Empty;
                    try
                    {
                        using (var request = new HttpRequestMessage(HttpMethod.Get, fileUrl))
                        {
                            request.Headers.Add("X-BRARIBEX-Expected-File-Size", fileItem.Size.ToString());
                            // ResponseHeadersRead returns as soon as the headers arrive, so the
                            // body is streamed in buffers instead of being held in memory whole.
                            using (var response = await HttpClientInstance.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                            {
                                // Kept for the telemetry record even when the attempt later fails
                                // during the body read or the hash check.
                                lastHttpStatus = response.StatusCode.ToString();
                                if (!response.IsSuccessStatusCode)
                                {
                                    // Throwing sends status failures down the same catch path as
                                    // network errors, where DownloadErrorToOperationResult maps
                                    // them.
                                    throw new HttpStatusErrorException(response.StatusCode, $"Download server response error. HttpStatusCode: {response.StatusCode} Url: {fileUrl}");
                                }

                                // File.Create truncates any file left by an earlier attempt, so
                                // every attempt writes from byte zero.
                                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                using (var fileStream = File.Create(filePath))
                                {
                                    var buffer = new byte[bufferSize];
                                    int bytesRead;
                                    while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                                    {
                                        fileStream.Write(buffer, 0, bytesRead);
                                        bytesWritten += bytesRead;
                                        progress(bytesRead, true, true);
                                        if (sleepIntervalMs > 0)
                                        {
                                            // SpinUntil with an always-false condition just waits
                                            // sleepIntervalMs on the current thread after each
                                            // buffer, which slows the transfer.
                                            SpinWait.SpinUntil(() => false, sleepIntervalMs);
                                        }
                                    }
                                }
                            }
                        }

                        // The file on disk must match the expected size and hash. A mismatch falls
                        // through to the failure handling and the next URL, while a cancelled
                        // check returns Cancel.
                        retStatus = await Utils.IsFileFullyDownloadedAsync(filePath, fileItem.Size, fileItem.Hash, fileItem.HashAlgorithm, cancellationToken).ConfigureAwait(false);
                        if (retStatus.Success)
                        {
                            Logger.GetInstance(typeof(WebService)).Info($"Downloaded. FilePath: {filePath} Size: {fileItem.Size} Url: {fileUrl}", "DownloadFile");
                            return new OperationResult<DownloadBiInfo>(new DownloadBiInfo(DownloadBiEvent.DownloadProgressDownloaded) { Url = fileUrl, FileSize = fileItem.Size });
                        }

                        if (retStatus.Cancel)
                        {
                            return DownloadStatus.Cancel;
                        }
                    }
                    catch (Exception e)
                    {
                        // Cancellation takes precedence over the exception type, so an aborted
                        // read returns Cancel and reports no negative progress.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return DownloadStatus.Cancel;
                        }

                        retStatus = Utils.DownloadErrorToOperationResult(e, cancellationToken);
                    }

                    // Takes back this attempt's bytes. For example, three 65536-byte buffers
                    // followed by a failure report +65536 three times and then -196608, leaving
                    // the total unchanged.
                    progress(-bytesWritten, false, true);
                    biInfo = new DownloadBiInfo(DownloadBiEvent.DownloadProgressErrorContinued)
                    {
                        Url = fileUrl,
                        FileSize = fileItem.Size,
                        StatusCode = lastHttpStatus,
                        ErrorCode = retStatus.Status,
                        CallStack = retStatus.Exception?.ToString() ?? "",
                    };
                    // One telemetry record is reported per failed attempt, and biInfo keeps the
                    // last one for the final result.
                    reportBi(biInfo);
                    Logger.GetInstance(typeof(WebService)).Error($"Download error. FilePath: {filePath} Url: {fileUrl} Error: {retStatus.Status} Exception: {retStatus.Exception}", "DownloadFile");

                    // Another target will not help with a full disk, so the remaining URLs are not
                    // tried.
                    if (retStatus.Status == DownloadStatus.OutOfFreeSpaceError)
                    {
                        innerCancellationTokenSource.Cancel();
                        return new OperationResult<DownloadBiInfo>(retStatus) { RetValue = biInfo };
                    }
                }

                innerCancellationTokenSource.Cancel();
                // If GetNextUrl gave null at once, retStatus is still the successful directory
                // result, so InternalError is returned instead, with a null RetValue.
                return new OperationResult<DownloadBiInfo>(retStatus.Success ? DownloadStatus.InternalError : retStatus.Status, retStatus.Exception) { RetValue = biInfo };
            }
        }
    }
}
