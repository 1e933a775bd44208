/*
 * Fetches the download details for one app from the store service, and defines the enums the
 * download manager uses for branches, events, statuses and hash types. The two essentials methods,
 * one per service version, follow the same path. They read the endpoint, retry count, retry
 * interval and DRM format from DownloadConfig, then POST a JSON body with the account's access
 * token in an AuthKey header. They return the first entry of an array in the reply. HTTP failures
 * and exceptions are retried after a delay, while an unparsable reply or a cancellation ends the
 * call at once.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Net;
using Braribex.Vita.Core.Storage;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Identity;

#endregion

namespace Braribex.Tellemex.Platform.Store
{
    internal abstract partial class DownloadManager
    {
        public partial class WebService
        {
            /// <summary>
            /// Asks the single-app update endpoint about one app and returns the first element of
            /// the reply's updateInfos array. With branch PrivateBeta and format InsideSecureWinV2,
            /// the body is roughly
            /// {"ecTags":[...],"appVersions":[{"appId":"x","versionId":0,"branchName":"beta"}],"drmVendor":"inside_secure_v2"}.
            /// If the configured retry count is zero or less, the loop never runs and null is
            /// returned.
            /// </summary>
            private static async Task<OperationResult<JsonObject>> GetDownloadEssentialsV2Async(
                AccountProxy accountProxy, string appId, AppBranch branch, string[] ecTags, CancellationToken cancellationToken)
            {
                var url = DownloadConfig.GetUpdateSingleAppServiceUrlWith(accountProxy);
                var retryCount = DownloadConfig.GetNetMethodConnectionRetryCount();
                var sleepInterval = DownloadConfig.GetNetMethodConnectionRetryIntervalInSec();
                var drmFormat = DownloadConfig.GetDrmFormat();

                // Holds the latest failure, so when every attempt fails the caller gets the error
                // from the last attempt rather than the first.
                OperationResult<JsonObject> failureResult = null;
                // ecTags must be non-null, because string.Join throws on a null array and this
                // line runs outside the retry try block.
                var taskInfo = $"AppId: {appId} Branch: {branch} drmVendor: {drmFormat} EcTags: [{string.Join(",", ecTags)}] Url: {url}";
                Logger.GetInstance(typeof(WebService)).Info("Started. " + taskInfo, "GetDownloadEssentialsV2Async");
                for (var i = 0; i < retryCount; i++)
                {
                    try
                    {
                        // The first attempt starts at once and later ones wait sleepInterval
                        // seconds. A cancel during the wait makes Task.Delay throw, and the catch
                        // turns that into DownloadStatus.Cancel.
                        if (i > 0)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            await Task.Delay(TimeSpan.FromSeconds(sleepInterval), cancellationToken).ConfigureAwait(false);
                        }

                        // A new request is built for every attempt because an HttpRequestMessage
                        // can be sent only once. The body is rebuilt along with it.
                        using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                        {
                            // versionId 0 is sent on every request. branchName is added only for
                            // the private beta, so production requests carry no branch.
                            var appVersion = new Dictionary<object, object>()
                        {
                            {"appId", appId},
                            {"versionId", 0}
                        };
                            if (branch == AppBranch.PrivateBeta)
                            {
                                appVersion.Add("branchName", "beta");
                            }

                            var dict = new Dictionary<object, object>()
                        {
                            {"ecTags", ecTags},
                            {"appVersions", new List<Dictionary<object, object>> {appVersion}}
                        };
                            // Only InsideSecureWinV2 adds a drmVendor key to this body; any other
                            // format sends none.
                            switch (drmFormat)
                            {
                                case DownloadConfig.DrmFormat.InsideSecureWinV2:
                                    dict.Add("drmVendor", "inside_secure_v2");
                                    break;
                            }

                            var postDataString = JsonFactory.GetInstance().SerializeObject(dict);
                            // The token is read again on each attempt, so a refresh requested
                            // after an auth error can take effect on the next try.
                            request.Headers.Add("AuthKey", accountProxy.GetAccessToken());
                            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                            request.Content = new StringContent(postDataString, Encoding.UTF8, "application/json");

                            // ResponseHeadersRead lets the status be checked as soon as headers
                            // arrive; the body is read only on success.
                            using (var response = await HttpClientInstance
                                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                            {
                                // A cancel that arrives after the headers is thrown here and
                                // reported as Cancel by the catch below.
                                cancellationToken.ThrowIfCancellationRequested();

                                // Http status error
                                if (!response.IsSuccessStatusCode)
                                {
                                    // Both branches record ServerResponseError and retry; the
                                    // auth-key case also asks the account proxy to refresh its
                                    // token.
                                    if (await Utils.IsAuthKeyError(response).ConfigureAwait(false))
                                    {
                                        Logger.GetInstance(typeof(WebService))
                                            .Error($"Auth key error. StatusCode: {response.StatusCode} {taskInfo}", "GetDownloadEssentialsV2Async");
                                        failureResult = new OperationResult<JsonObject>(DownloadStatus.ServerResponseError);
                                        accountProxy?.RequestTokenRefresh();
                                    }
                                    else
                                    {
                                        failureResult = new OperationResult<JsonObject>(DownloadStatus.ServerResponseError);
                                        Logger.GetInstance(typeof(WebService))
                                            .Error($"Http status error. Error: {failureResult.Status} StatusCode: {response.StatusCode} {taskInfo}", "GetDownloadEssentialsV2Async");
                                    }
                                    // continue leaves both using blocks, which disposes the
                                    // response and the request, and moves on to the next attempt.
                                    continue;
                                }

                                // Parse JSON
                                var content = await response.Content.ReadAsStringAsync()
                                    .ConfigureAwait(false);
                                // The null-conditional chain turns a non-JSON body, a missing
                                // updateInfos array or an empty array into null.
                                var jsonObject =
                                    JsonFactory.GetInstance().GetJsonObject(content)?.ParseJsonArray("updateInfos")?.ParseJsonObject(0);
                                if (jsonObject == null)
                                {
                                    Logger.GetInstance(typeof(WebService))
                                        .Error($"Json parsing error. Error: {DownloadStatus.ServerResponseError} Content: {content} {taskInfo}", "GetDownloadEssentialsV2Async");
                                    // A bad reply is not retried and returns at once. This relies
                                    // on an implicit conversion from DownloadStatus to
                                    // OperationResult<JsonObject>.
                                    return DownloadStatus.ServerResponseError;
                                }

                                Logger.GetInstance(typeof(WebService)).Info($"Success. Content: {content}", "GetDownloadEssentialsV2Async");
                                return new OperationResult<JsonObject>(jsonObject);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // The token is checked rather than the exception type, so any exception
                        // raised while cancellation is pending is reported as Cancel.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            Logger.GetInstance(typeof(WebService)).Error("Canceled.", "GetDownloadEssentialsV2Async");
                            return DownloadStatus.Cancel;
                        }

                        // Any other exception is mapped to a status by
                        // Utils.DownloadErrorToOperationResult, and the loop goes on to the next
                        // attempt.
                        failureResult = new OperationResult<JsonObject>(Utils.DownloadErrorToOperationResult(e, cancellationToken));
                        Logger.GetInstance(typeof(WebService))
                            .Error($"Exception. Error: {failureResult.Status} Exception: {e} {taskInfo}", "GetDownloadEssentialsV2Async");
                    }
                }

                // Reached only when every attempt ended in an HTTP error or an exception.
                return failureResult;
            }

            /// <summary>
            /// Uses the same retry, auth and cancel handling as the V2 method, but calls the V3
            /// download endpoint with a flat body and reads the reply from downloadInfo. With
            /// PrivateBeta and InsideSecureWinV1, the body is roughly
            /// {"ecTags":[...],"appId":"x","branchName":"beta","drmVendor":"inside_secure_v1"}.
            /// </summary>
            internal static async Task<OperationResult<JsonObject>> GetDownloadEssentialsV3Async(
                AccountProxy accountProxy, string appId, AppBranch branch, string[] ecTags, CancellationToken cancellationToken)
            {
                var url = DownloadConfig.GetUpdateV3DownloadUriWith(accountProxy);
                var retryCount = DownloadConfig.GetNetMethodConnectionRetryCount();
                var sleepInterval = DownloadConfig.GetNetMethodConnectionRetryIntervalInSec();
                var drmFormat = DownloadConfig.GetDrmFormat();

                OperationResult<JsonObject> failureResult = null;
                var taskInfo = $"AppId: {appId} Branch: {branch} drmVendor: {drmFormat} EcTags: [{string.Join(",", ecTags)}] Url: {url}";
                Logger.GetInstance(typeof(WebService)).Info("Started. " + taskInfo, "GetDownloadEssentialsV3Async");
                for (var i = 0; i < retryCount; i++)
                {
                    try
                    {
                        if (i > 0)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            await Task.Delay(TimeSpan.FromSeconds(sleepInterval), cancellationToken).ConfigureAwait(false);
                        }

                        using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                        {
                            var dict = new Dictionary<object, object>()
                        {
                            {"ecTags", ecTags},
                            {"appId", appId}
                        };
                            if (branch == AppBranch.PrivateBeta)
                            {
                                dict.Add("branchName", "beta");
                            }

                            // Unlike V2, both InsideSecure formats add drmVendor here; any other
                            // format sends none.
                            switch (drmFormat)
                            {
                                case DownloadConfig.DrmFormat.InsideSecureWinV1:
                                    dict.Add("drmVendor", "inside_secure_v1");
                                    break;
                                case DownloadConfig.DrmFormat.InsideSecureWinV2:
                                    dict.Add("drmVendor", "inside_secure_v2");
                                    break;
                            }

                            var postDataString = JsonFactory.GetInstance().SerializeObject(dict);
                            request.Headers.Add("AuthKey", accountProxy.GetAccessToken());
                            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                            request.Content = new StringContent(postDataString, Encoding.UTF8, "application/json");

                            using (var response = await HttpClientInstance
                                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                            {
                                cancellationToken.ThrowIfCancellationRequested();

                                // Http status error
                                if (!response.IsSuccessStatusCode)
                                {
                                    if (await Utils.IsAuthKeyError(response).ConfigureAwait(false))
                                    {
                                        Logger.GetInstance(typeof(WebService))
                                            .Error($"Auth key error. StatusCode: {response.StatusCode} {taskInfo}", "GetDownloadEssentialsV3Async");
                                        failureResult = new OperationResult<JsonObject>(DownloadStatus.ServerResponseError);
                                        accountProxy?.RequestTokenRefresh();
                                    }
                                    else
                                    {
                                        failureResult = new OperationResult<JsonObject>(DownloadStatus.ServerResponseError);
                                        Logger.GetInstance(typeof(WebService))
                                            .Error($"Http status error. Error: {failureResult.Status} StatusCode: {response.StatusCode} {taskInfo}", "GetDownloadEssentialsV3Async");
                                    }
                                    continue;
                                }

                                // Parse JSON
                                var content = await response.Content.ReadAsStringAsync()
                                    .ConfigureAwait(false);
                                // As in V2, a non-JSON body or an absent or empty downloadInfo
                                // array gives null. The call then ends with ServerResponseError
                                // and no retry.
                                var jsonObject =
                                    JsonFactory.GetInstance().GetJsonObject(content)?.ParseJsonArray("downloadInfo")?.ParseJsonObject(0);
                                if (jsonObject == null)
                                {
                                    Logger.GetInstance(typeof(WebService))
                                        .Error($"Json parsing error. Error: {DownloadStatus.ServerResponseError} Content: {content} {taskInfo}", "GetDownloadEssentialsV3Async");
                                    return DownloadStatus.ServerResponseError;
                                }

                                Logger.GetInstance(typeof(WebService)).Info($"Success. Content: {content}", "GetDownloadEssentialsV3Async");
                                return new OperationResult<JsonObject>(jsonObject);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            Logger.GetInstance(typeof(WebService)).Error("Cancelled.", "GetDownloadEssentialsV3Async");
                            return DownloadStatus.Cancel;
                        }

                        failureResult = new OperationResult<JsonObject>(Utils.DownloadErrorToOperationResult(e, cancellationToken));
                        Logger.GetInstance(typeof(WebService))
                            .Error($"Exception. Error: {failureResult.Status} Exception: {e} {taskInfo}", "GetDownloadEssentialsV3Async");
                    }
                }

                return failureResult;
            }
        }

        /// <summary>
        /// PrivateBeta makes both essentials requests send branchName "beta"; Production sends no
        /// branch name.
        /// </summary>
        public enum AppBranch
        {
            Production,
            PrivateBeta
        }

        public enum DownloadBiEvent
        {
            Unknown,
            DownloadProgressInitial,
            DownloadProgressStarted,
            DownloadProgressDownloaded,
            DownloadProgressCompleted,
            DownloadProgressErrorContinued,
            DownloadProgressErrorTerminated,
            DownloadProgressStopped,
            DownloadProgressMethodChanged,
            DownloadStatus,
            DownloadStatusDownload
        }

        public enum DownloadEvent
        {
            Unknown,
            RestoreJobStatusStarted,
            RestoreJobStatusCompleted,
            DownloadStarted,
            DownloadCompleted,
            DownloadCancelled,
            DownloadTerminatedError,
            PartialDownloadStarted,
            PartialDownloadCompleted,
            PartialDownloadError,
            PartialDownloadCancelled,
            PartialDownloadVerifyStarted,
            PartialDownloadVerifyCompleted,
            PartialDownloadVerifyExtraInfo,
            DownloadBiEvent,
            PartialDownloadInstallStarted
        }

        public enum DownloadSourceReason
        {
            Unknown,
            TopPriority,
            Resume,
            PreviousError,
        }

        /// <summary>
        /// Serves as the status of OperationResult values. In this file, ServerResponseError marks
        /// HTTP failures and unparsable replies, and Cancel is returned when the token was
        /// cancelled.
        /// </summary>
        public enum DownloadStatus
        {
            Unknown,
            Success,
            Cancel,
            InternalError,
            IncorrectFileHashError,
            OutOfFreeSpaceError,
            ServerResponseUnexpectedSizeError,
            ServerResponseError,
            ServerConnectionError,
            TimeoutError,
            DiskIOException,
            SameJobDownloading
        }

        /// <summary>
        /// Because it is declared inside DownloadManager, this name hides
        /// System.Security.Cryptography.HashAlgorithm for code in the class even though that
        /// namespace is imported.
        /// </summary>
        public enum HashAlgorithm
        {
            Unknown,
            MD5,
            SHA256
        }
    }
}
