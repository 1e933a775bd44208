/*
 * Coordinates app downloads through one cached manager per registered subclass type. GetInstance
 * resolves the type set by Register into a stored instance, and the subclass supplies how download
 * jobs are created, loaded from the cache folder and saved. StartDownload derives a download ID
 * from the request and refuses while a job is running. It then reuses or builds a job, wires it to
 * the shared progress and event broadcasters and runs it on the thread pool, returning the ID at
 * once. StopDownload and ResetDownload use the same ID derivation, and the nested DownloadConfig
 * reads service URLs and numeric limits from configuration, falling back to feature defaults when
 * a value is blank or out of range.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;
#endregion

namespace Braribex.Tellemex.Platform.Store
{
    internal abstract partial class DownloadManager
    {
        #region Nested Types
        /// <summary>
        /// Progress snapshot handed to progress listeners; BytesPerSec is whatever rate the
        /// reporter passes in, not something computed by this type.
        /// </summary>
        public class ProgressInfo
        {
            public ProgressInfo(string downloadId, long progressSize, long totalSize, double bps)
            {
                DownloadId = downloadId;
                ProgressSize = progressSize;
                TotalSize = totalSize;
                BytesPerSec = bps;
            }

            public string DownloadId { get; set; }
            public long TotalSize { get; set; }
            public long ProgressSize { get; set; }
            public double BytesPerSec { get; set; }
        }

        /// <summary>
        /// Notice handed to event listeners; the result and Extra default to null, and the start
        /// failure path in StartDownload sends a null DownloadIdentity.
        /// </summary>
        public class EventInfo
        {
            public EventInfo(string downloadId, DownloadIdentity downloadIdentity, DownloadEvent downloadEvent, OperationResult eventOperationResult = null, string extra = null)
            {
                DownloadId = downloadId;
                DownloadIdentity = downloadIdentity;
                DownloadEvent = downloadEvent;
                EventOperationResult = eventOperationResult;
                Extra = extra;
            }

            public string DownloadId { get; set; }
            public DownloadIdentity DownloadIdentity { get; set; }
            public DownloadEvent DownloadEvent { get; set; }
            public OperationResult EventOperationResult { get; set; }
            public string Extra { get; set; }
        }

        public class DownloadIdentity
        {
            public DownloadIdentity(string appId, string version, AppBranch branch, string downloadSource)
            {
                AppId = appId;
                Version = version;
                Branch = branch;
                DownloadSource = downloadSource;
            }

            public string AppId { get; set; }
            public string Version { get; set; }
            public AppBranch Branch { get; set; }
            public string DownloadSource { get; set; }
        }

        public class FileItem
        {
            public string Url { get; set; }
            public string RelPath { get; set; }
            public long Size { get; set; }
            public string Hash { get; set; }
            public HashAlgorithm HashAlgorithm { get; set; }
            public bool IsDownloaded { get; set; }
        }

        public class ChunkPartInfo
        {
            public string Id { get; set; }
            public string Hash { get; set; }
            public string UrlPath { get; set; }
            public long Size { get; set; }
            public HashAlgorithm HashAlgorithm { get; set; }

            public ChunkPartInfo(string id, string hash, string urlPath, long size, HashAlgorithm hashAlgorithm)
            {
                Id = id;
                Hash = hash;
                Size = size;
                UrlPath = urlPath;
                HashAlgorithm = hashAlgorithm;
            }
        }

        /// <summary>
        /// BeginChunk and EndChunk are plain int indexes; nothing here checks that BeginChunk is at
        /// most EndChunk or that Size matches the chunks they span.
        /// </summary>
        public class ChunkFileDotJsonInfo
        {
            public string Path { get; set; }
            public string Hash { get; set; }
            public long Size { get; set; }
            public int BeginChunk { get; set; }
            public int EndChunk { get; set; }
            public HashAlgorithm HashAlgorithm { get; set; }

            public ChunkFileDotJsonInfo(string path, string hash, long size, int beginChunk, int endChunk, HashAlgorithm hashAlgorithm)
            {
                Path = path;
                Hash = hash;
                Size = size;
                BeginChunk = beginChunk;
                EndChunk = endChunk;
                HashAlgorithm = hashAlgorithm;
            }
        }

        /// <summary>
        /// One app entry of a download request; Utils.CreateDownloadId turns a list of these into
        /// one download ID, and IsDownloadInfosChanged compares FolderPath and IsEnabled of entries
        /// matched by AppId, Version and Branch.
        /// </summary>
        public class DownloadInfo
        {
            public string AppId { get; set; }
            public string Version { get; set; }
            public AppBranch Branch { get; set; }
            public string FolderPath { get; set; }
            public string SiblingFolderPath { get; set; }
            public bool IsEnabled { get; set; }
            /// <summary>
            /// Stays 0 unless the full constructor or the copy constructor sets it.
            /// </summary>
            public long SiblingDownloadEpoch { get; set; } = 0;

            public DownloadInfo()
            {
            }

            public DownloadInfo(string appId, string version, AppBranch branch, string folderPath, string siblingFolderPath, long siblingDownloadEpoch, bool isEnabled)
            {
                AppId = appId;
                Version = version;
                Branch = branch;
                FolderPath = folderPath;
                SiblingFolderPath = siblingFolderPath;
                IsEnabled = isEnabled;
                SiblingDownloadEpoch = siblingDownloadEpoch;
            }

            /// <summary>
            /// Shallow copy
            /// </summary>
            public DownloadInfo(DownloadInfo downloadInfo)
            {
                AppId = downloadInfo.AppId;
                Version = downloadInfo.Version;
                Branch = downloadInfo.Branch;
                FolderPath = downloadInfo.FolderPath;
                SiblingFolderPath = downloadInfo.SiblingFolderPath;
                IsEnabled = downloadInfo.IsEnabled;
                SiblingDownloadEpoch = downloadInfo.SiblingDownloadEpoch;
            }
        }

		/// <summary>
		/// Record for one BI event; every string property starts as an empty string rather than
		/// null, and the private parameterless constructor leaves outside callers only the event
		/// constructor and the copy constructor.
		/// </summary>
		public class DownloadBiInfo
		{
			/* Common parameter */
			public DownloadBiEvent DownloadBiEvent { get; set; }
            public int AppCounts { get; set; }
            public int AppIndex { get; set; }
            public long TotalSize { get; set; }
            public long ProgressSize { get; set; }
            public double BytesPerSecond { get; set; }
            public long Duration { get; set; }
            public int Connections { get; set; }

			/* Install */
            public DownloadSourceReason DownloadSourceReason { get; set; }
			public string DownloadSource { get; set; } = "";
			public string Url { get; set; } = "";
			public long FileSize { get; set; }
			public string StatusCode { get; set; } = "";
			public DownloadStatus ErrorCode { get; set; }
			public string CallStack {get; set; } = "";
			public string ServerResponse { get; set; } = "";
            public string AppId { get; set; } = "";
            public string BiTag { get; set; } = "";

			private DownloadBiInfo()
			{

			}

            public DownloadBiInfo(DownloadBiEvent downloadBiEvent)
            {
                DownloadBiEvent = downloadBiEvent;
            }

			/// <summary>
			/// Copies all 18 properties one by one, so a property added to the class must also be
			/// added here or copies will keep its default value.
			/// </summary>
			public DownloadBiInfo(DownloadBiInfo downloadBiInfo)
			{
				DownloadBiEvent = downloadBiInfo.DownloadBiEvent;
				AppCounts = downloadBiInfo.AppCounts;
                AppIndex = downloadBiInfo.AppIndex;
                TotalSize = downloadBiInfo.TotalSize;
                ProgressSize = downloadBiInfo.ProgressSize;
                BytesPerSecond = downloadBiInfo.BytesPerSecond;
                Duration = downloadBiInfo.Duration;
                Connections = downloadBiInfo.Connections;
                DownloadSourceReason = downloadBiInfo.DownloadSourceReason;
                DownloadSource = downloadBiInfo.DownloadSource;
                Url = downloadBiInfo.Url;
                FileSize = downloadBiInfo.FileSize;
                StatusCode = downloadBiInfo.StatusCode;
                ErrorCode = downloadBiInfo.ErrorCode;
                CallStack = downloadBiInfo.CallStack;
                ServerResponse = downloadBiInfo.ServerResponse;
                AppId = downloadBiInfo.AppId;
                BiTag = downloadBiInfo.BiTag;
			}
		}

        /// <summary>
        /// Status plus optional exception returned by manager operations; the implicit conversion
        /// from DownloadStatus lets methods write return DownloadStatus.X, which builds a result
        /// whose Exception is null.
        /// </summary>
        public class OperationResult
        {
            public DownloadStatus Status { get; set; }
            public Exception Exception { get; set; }

            /// <summary>
            /// Yields the numeric DownloadStatus value, for callers that need the status as an int.
            /// </summary>
            public static explicit operator int(OperationResult status)
            {
                return (int)status.Status;
            }
            public static implicit operator OperationResult(DownloadStatus status)
            {
                return new OperationResult(status);
            }

            public OperationResult(DownloadStatus status)
            {
                Status = status;
            }

            public OperationResult(DownloadStatus status, Exception exception)
            {
                Status = status;
                Exception = exception;
            }

            public OperationResult(OperationResult operationResult)
            {
                Status = operationResult.Status;
                Exception = operationResult.Exception;
            }

            /// <summary>
            /// The parameterless form means success; OperationResult&lt;T&gt; constructors that do
            /// not chain to base(status) start from this and then overwrite Status.
            /// </summary>
            public OperationResult()
            {
                Status = DownloadStatus.Success;
            }

            /// <summary>
            /// Success and Cancel are the only statuses with shortcuts here; any other status reads
            /// false on both.
            /// </summary>
            public bool Success { get { return (Status == DownloadStatus.Success); } }
            public bool Cancel { get { return (Status == DownloadStatus.Cancel); } }
        }

        /// <summary>
        /// Result that also carries a value; RetValue stays default(T) for every constructor except
        /// the one taking a T.
        /// </summary>
        public class OperationResult<T> : OperationResult
        {
            public T RetValue { get; set; }

            public OperationResult(DownloadStatus status) : base(status)
            {
            }

            /// <summary>
            /// Chains to the parameterless base constructor, so Status is Success before and after
            /// the assignment.
            /// </summary>
            public OperationResult(T retValue)
            {
                RetValue = retValue;
                Status = DownloadStatus.Success;
            }

            public OperationResult(DownloadStatus status, Exception exception) : base(status)
            {
                Status = status;
                Exception = exception;
            }

            /// <summary>
            /// Turns a plain result into a typed one, keeping Status and Exception and leaving
            /// RetValue at default(T), so a failure can be passed up through a method with a
            /// different T.
            /// </summary>
            public OperationResult(OperationResult baseObject)
            {
                Status = baseObject.Status;
                Exception = baseObject.Exception;
            }

            /// <summary>
            /// Needed because user-defined conversions are not inherited: without it, returning a
            /// DownloadStatus from a method typed OperationResult&lt;string&gt; would not compile,
            /// since the base operator only produces a plain OperationResult.
            /// </summary>
            public static implicit operator OperationResult<T>(DownloadStatus status)
            {
                return new OperationResult<T>(status);
            }
        }

        /// <summary>
        /// Carries the HTTP status of a failed request; the parameterless constructor leaves
        /// HttpStatusCode at its default of 0.
        /// </summary>
        public class HttpStatusErrorException : Exception
        {
            public HttpStatusCode HttpStatusCode { get; set; }

            public HttpStatusErrorException()
            {
            }

            public HttpStatusErrorException(HttpStatusCode httpStatusCode)
            {
                HttpStatusCode = httpStatusCode;
            }

            public HttpStatusErrorException(HttpStatusCode httpStatusCode, string message) : base(message)
            {
                HttpStatusCode = httpStatusCode;
            }
        }

        /// <summary>
        /// Singleton container for instances of DownloadManager subclasses
        /// </summary>
        /// <remarks>
        /// key: Type.FullName + "_"
        /// </remarks>
        private static Dictionary<string, DownloadManager> Instances { get; } = new Dictionary<string, DownloadManager>();
        /// <summary>
        /// Guards only the reads and writes of Instances inside DoGetInstance.
        /// </summary>
        private static readonly object InstanceLock = new object();
        /// <summary>
        /// Type that GetInstance resolves; it is DefaultDownloadManager until Register&lt;T&gt;
        /// replaces it, and it is read and written without InstanceLock.
        /// </summary>
        private static Type _defaultType = typeof(DefaultDownloadManager);

        public partial class DownloadConfig
        {
            /// <summary>
            /// Appended as is after trailing slashes are trimmed from the base URI, so exactly one
            /// slash ends up at the joint.
            /// </summary>
            private const string UpdateSingleAppPath = "/api/update/v2/u/notices/update";
            private const string UpdateV3DownloadPath = "/api/update/v3/download";

            /// <summary>
            /// Builds a URL on the file service base. A configured value wins, then the account's
            /// country setting for the file service, then the feature default. Example: base "B//"
            /// and path "/p/q" give "B/p/q", because trailing slashes of the base and leading
            /// slashes of the path are trimmed before a single slash is inserted.
            /// </summary>
            internal static string GetFileListServiceUrlWith(AccountProxy accountProxy, string uriPath)
            {
                // Each ?. step yields null when a country setting manager, its settings or the
                // file URI is absent, so the value passed as the default may be null.
                string fileBaseUri = Braribex.Vita.Core.Config.Config.GetInstance().Get(
                    "BraribexTellemexPlatformStoreDownloadFileBaseUri",
                    CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager()
                        ?.GetCountrySettings()?.GetServiceBaseUri("file")?.ToString());

                if (string.IsNullOrWhiteSpace(fileBaseUri))
                {
                    // Blank here covers null, empty and whitespace-only results.
                    fileBaseUri = FeatureFactory.Internal.StoreDownloadFileBaseUri;
                }
                return fileBaseUri.TrimEnd('/') + "/" + uriPath.TrimStart('/');
            }

            /// <summary>
            /// AppBranch.Production reads the plain key; every other branch reads the Beta key.
            /// </summary>
            internal static string GetNetMethodServiceUrlWith(AppBranch branch)
            {
                string netMethodServiceUrl;
                if (branch == AppBranch.Production)
                {
                    netMethodServiceUrl = Braribex.Vita.Core.Config.Config.GetInstance().Get(
                    "BraribexTellemexPlatformStoreDownloadNetMethodUri", FeatureFactory.Internal.StoreDownloadNetMethodUri);
                }
                else
                {
                    netMethodServiceUrl = Braribex.Vita.Core.Config.Config.GetInstance().Get(
                    "BraribexTellemexPlatformStoreDownloadNetMethodBetaUri", FeatureFactory.Internal.StoreDownloadNetMethodBetaUri);
                }

                return netMethodServiceUrl;
            }

            /// <summary>
            /// Same branch split as GetNetMethodServiceUrlWith: Production reads the plain V2 key,
            /// every other branch the Beta V2 key.
            /// </summary>
            internal static string GetNetMethodServiceV2UrlWith(AppBranch branch)
            {
                string netMethodServiceUrl;
                if (branch == AppBranch.Production)
                {
                    netMethodServiceUrl = Braribex.Vita.Core.Config.Config.GetInstance().Get(
                    "BraribexTellemexPlatformStoreDownloadNetMethodV2Uri", FeatureFactory.Internal.StoreDownloadNetMethodV2Uri);
                }
                else
                {
                    netMethodServiceUrl = Braribex.Vita.Core.Config.Config.GetInstance().Get(
                    "BraribexTellemexPlatformStoreDownloadNetMethodBetaV2Uri", FeatureFactory.Internal.StoreDownloadNetMethodBetaV2Uri);
                }

                return netMethodServiceUrl;
            }

            /// <summary>
            /// Base URI follows the same fallback order as GetFileListServiceUrlWith, but for the
            /// update service; the fixed single-app path is then appended.
            /// </summary>
            internal static string GetUpdateSingleAppServiceUrlWith(AccountProxy accountProxy)
            {
                string updateServiceUriForSingleApp = Braribex.Vita.Core.Config.Config.GetInstance().Get(
                    "BraribexTellemexPlatformStoreDownloadUpdateV2SingleAppBaseUri",
                    CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager()?.GetCountrySettings()?.GetServiceBaseUri("update")?.ToString());

                if (string.IsNullOrWhiteSpace(updateServiceUriForSingleApp))
                {
                    updateServiceUriForSingleApp = FeatureFactory.Internal.StoreDownloadUpdateV2BaseUriForSingleApp;
                }

                return updateServiceUriForSingleApp.TrimEnd('/') + UpdateSingleAppPath;
            }

            internal static int GetFileListConnectionRetryCount()
            {
                int defaultValue = FeatureFactory.Internal.StoreDownloadFileConnectionRetryCount;
                int fileListConnectionRetryCount = Braribex.Vita.Core.Config.Config.GetInstance().GetInt(
                    "BraribexTellemexPlatformStoreDownloadFileConnectionRetryCount", defaultValue);

                // Counts from 0 up to ten times the default are accepted; anything else reverts to
                // the default. Example: with a default of 3, values 0 to 30 pass, so 31 or -1
                // become 3 while 0 is kept.
                if (fileListConnectionRetryCount < 0 || fileListConnectionRetryCount > defaultValue * 10)
                {
                    fileListConnectionRetryCount = defaultValue;
                }

                return fileListConnectionRetryCount;
            }

            /// <summary>
            /// Same tenfold clamp as the file-list retry count, applied to the net method setting.
            /// </summary>
            internal static int GetNetMethodConnectionRetryCount()
            {
                int defaultValue = FeatureFactory.Internal.StoreDownloadNetMethodConnectionRetryCount;
                int netMethodConnectionRetryCount = Braribex.Vita.Core.Config.Config.GetInstance().GetInt(
                    "BraribexTellemexPlatformStoreDownloadNetMethodConnectionRetryCount", defaultValue);

                if (netMethodConnectionRetryCount < 0 || netMethodConnectionRetryCount > defaultValue * 10)
                {
                    netMethodConnectionRetryCount = defaultValue;
                }

                return netMethodConnectionRetryCount;
            }

            internal static int GetFileListConnectionRetryIntervalInSec()
            {
                int defaultValue = FeatureFactory.Internal.StoreDownloadFileConnectionRetryIntervalInSec;
                int retryIntervalInSec = Braribex.Vita.Core.Config.Config.GetInstance().GetInt(
                    "BraribexTellemexPlatformStoreDownloadFileConnectionRetryIntervalInSec", defaultValue);

                // Intervals may reach a thousand times the default. Example: with a default of 5,
                // values 0 to 5000 seconds pass, while 6000 or -1 revert to 5.
                if (retryIntervalInSec < 0 || retryIntervalInSec > defaultValue * 1000)
                {
                    retryIntervalInSec = defaultValue;
                }

                return retryIntervalInSec;
            }

            /// <summary>
            /// Same thousandfold clamp as the file-list retry interval, for the net method setting.
            /// </summary>
            internal static int GetNetMethodConnectionRetryIntervalInSec()
            {
                int defaultValue = FeatureFactory.Internal.StoreDownloadNetMethodConnectionRetryIntervalInSec;
                int retryIntervalInSec = Braribex.Vita.Core.Config.Config.GetInstance().GetInt(
                    "BraribexTellemexPlatformStoreDownloadNetMethodConnectionRetryIntervalInSec", defaultValue);

                if (retryIntervalInSec < 0 || retryIntervalInSec > defaultValue * 1000)
                {
                    retryIntervalInSec = defaultValue;
                }

                return retryIntervalInSec;
            }

            internal static int GetDownloadPlainHttpFileOrder()
            {
                int defaultValue = FeatureFactory.Internal.StoreDownloadPlainHttpFileOrder;
                int plainHttpFileOrder = Braribex.Vita.Core.Config.Config.GetInstance().GetInt(
                    "BraribexTellemexPlatformStoreDownloadPlainHttpFileOrder", defaultValue);

                // Only negative values are rejected; there is no upper bound, so any non-negative
                // configured order is returned unchanged.
                if (plainHttpFileOrder < 0)
                {
                    plainHttpFileOrder = defaultValue;
                }

                return plainHttpFileOrder;
            }

            /// <summary>
            /// Same tenfold clamp as the connection retry counts.
            /// </summary>
            internal static int GetDownloadPlainHttpMaxRetryCount()
            {
                int defaultValue = FeatureFactory.Internal.StoreDownloadPlainHttpMaxRetryCount;
                int plainHttpMaxRetryCount = Braribex.Vita.Core.Config.Config.GetInstance().GetInt(
                    "BraribexTellemexPlatformStoreDownloadPlainHttpMaxRetryCount", defaultValue);

                if (plainHttpMaxRetryCount < 0 || plainHttpMaxRetryCount > defaultValue * 10)
                {
                    plainHttpMaxRetryCount = defaultValue;
                }

                return plainHttpMaxRetryCount;
            }

            internal static long GetDownloadPlainHttpChunkSizeInBytes()
            {
                long defaultValue = FeatureFactory.Internal.StoreDownloadPlainHttpChunkSizeInBytes;
                long plainHttpChunkSizeInBytes = Braribex.Vita.Core.Config.Config.GetInstance().GetLong(
                    "BraribexTellemexPlatformStoreDownloadPlainHttpChunkSizeInBytes", defaultValue);

                // Only negatives revert to the default; 0 passes the check and is returned as is.
                if (plainHttpChunkSizeInBytes < 0)
                {
                    plainHttpChunkSizeInBytes = defaultValue;
                }

                return plainHttpChunkSizeInBytes;
            }

            /// <summary>
            /// Same negative-only check as the chunk size, so 0 is kept.
            /// </summary>
            internal static long GetDownloadPlainHttpBufferSizeInBytes()
            {
                long defaultValue = FeatureFactory.Internal.StoreDownloadPlainHttpBufferSizeInBytes;
                long plainHttpBufferSizeInBytes = Braribex.Vita.Core.Config.Config.GetInstance().GetLong(
                    "BraribexTellemexPlatformStoreDownloadPlainHttpBufferSizeInBytes", defaultValue);

                if (plainHttpBufferSizeInBytes < 0)
                {
                    plainHttpBufferSizeInBytes = defaultValue;
                }

                return plainHttpBufferSizeInBytes;
            }

            /// <summary>
            /// Same negative-only check; a configured 0 seconds is returned unchanged.
            /// </summary>
            internal static int GetDownloadPlainHttpBpsWarmUpInSec()
            {
                int defaultValue = FeatureFactory.Internal.StoreDownloadPlainHttpBpsWarmUpInSec;
                int plainHttpBpsWarmUpInSec = Braribex.Vita.Core.Config.Config.GetInstance().GetInt(
                    "BraribexTellemexPlatformStoreDownloadPlainHttpBpsWarmUpInSec", defaultValue);

                if (plainHttpBpsWarmUpInSec < 0)
                {
                    plainHttpBpsWarmUpInSec = defaultValue;
                }

                return plainHttpBpsWarmUpInSec;
            }

            /// <summary>
            /// Public, unlike the other getters here; same negative-only check, so 0 is returned
            /// unchanged.
            /// </summary>
            public static int GetDownloadPlainHttpParallelCount()
            {
                int defaultValue = FeatureFactory.Internal.StoreDownloadPlainHttpParallelCount;
                int plainHttpParallelCount = Braribex.Vita.Core.Config.Config.GetInstance().GetInt(
                    "BraribexTellemexPlatformStoreDownloadPlainHttpParallelCount", defaultValue);

                if (plainHttpParallelCount < 0)
                {
                    plainHttpParallelCount = defaultValue;
                }

                return plainHttpParallelCount;
            }

            internal static DrmFormat GetDrmFormat()
            {
                string defaultValue = FeatureFactory.Internal.StoreUpdateDrmFormat;
                string drmFormat = Braribex.Vita.Core.Config.Config.GetInstance().Get(
                    "BraribexTellemexPlatformStoreUpdateDrmFormat", defaultValue);

                if (string.IsNullOrWhiteSpace(drmFormat))
                {
                    drmFormat = defaultValue;
                }

                // Compares the configured text with each DrmFormat member name using exact,
                // case-sensitive string equality, so a name that differs only in letter case
                // matches no member.
                foreach (DrmFormat iter in Enum.GetValues(typeof(DrmFormat)))
                {
                    if (drmFormat.Equals(iter.ToString()))
                    {
                        return iter;
                    }
                }

                // A non-blank name that matches no member lands here directly; the feature default
                // replaces only a blank value and is not retried after a failed match.
                return DrmFormat.InsideSecureWinV2;
            }
        }
        #endregion Nested Types

        /// <summary>
        /// Each Progress&lt;T&gt; captures the SynchronizationContext current on the constructing
        /// thread, so reports sent through the broadcasters run their handlers on that context, or
        /// on the thread pool when there is none. When DoGetInstance builds the manager, that is
        /// the thread calling GetInstance.
        /// </summary>
        protected DownloadManager()
        {
            _downloadProgressBroadcaster = new Progress<ProgressInfo>(BroadcastDownloadProgress);
            _downloadEventBroadcaster = new Progress<EventInfo>(BroadcastDownloadEvent);
        }

        /// <summary>
        /// Changes only which type later GetInstance calls resolve; a manager already cached for an
        /// earlier type stays in Instances under its own key but is no longer returned by
        /// GetInstance.
        /// </summary>
        public static void Register<T>() where T : DownloadManager
        {
            _defaultType = typeof(T);
            Logger.GetInstance(typeof(DownloadManager)).Info($"Registered default download manager type to {_defaultType}");
        }

        public static DownloadManager GetInstance()
        {
            try
            {
                // Any exception from DoGetInstance, including one thrown by a subclass constructor
                // invoked by reflection, is logged. It is answered with a fresh
                // DefaultDownloadManager that is not stored in Instances, so each failing call
                // builds another one and a later call tries the registered type again.
                return DoGetInstance(_defaultType);
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(DownloadManager)).Fatal($@"Instance initialization error: {ex}");
                Logger.GetInstance(typeof(DownloadManager)).Info($@"Initializing {typeof(DownloadManager).FullName}...");
                return new DefaultDownloadManager();
            }
        }

        /// <summary>
        /// Subclass hooks for creating a job from a request, loading one from a cache file path and
        /// saving one; StartDownload treats a null from OnDeserializeDownloadJob like a missing
        /// cache file and creates a new job.
        /// </summary>
        protected abstract DownloadJob OnCreateDownloadJob(List<DownloadInfo> downloadInfos);
        protected abstract DownloadJob OnDeserializeDownloadJob(string filePath);
        protected abstract OperationResult OnSerializeDownloadJob(DownloadJob downloadJob);

        public void AddProgressListener(IProgress<ProgressInfo> listener)
        {
            // No duplicate check: adding the same listener twice makes it receive each report
            // twice.
            _downloadProgressListeners.Add(listener);
        }

        public void AddEventListener(IProgress<EventInfo> listener)
        {
            _downloadEventListeners.Add(listener);
        }

        public OperationResult<string> StartDownload(string accountId, string authKey, List<DownloadInfo> downloadInfos)
        {
            AccountProxy accountProxy = new AccountProxy();
            // The ID and token are set as fallbacks on a new AccountProxy, which the job receives
            // when StartAsync runs.
            accountProxy.SetFallbackAccountId(accountId);
            accountProxy.SetFallbackAccessToken(authKey);

            return StartDownload(accountProxy, downloadInfos);
        }

        public OperationResult<string> StartDownload(Account account, List<DownloadInfo> downloadInfos)
        {
            AccountProxy accountProxy = new AccountProxy();
            accountProxy.SetAccount(account);

            return StartDownload(accountProxy, downloadInfos);
        }

        public OperationResult StopDownload(List<DownloadInfo> downloadInfos)
        {
            if (_currentDownloadJob == null || !IsDownloading)
            {
                Logger.GetInstance(typeof(DownloadManager)).Error("Error: there is no job downloading.");
                return DownloadStatus.InternalError;
            }

            OperationResult<string> createDownloadIdOpResult = Utils.CreateDownloadId(downloadInfos);

            if (!createDownloadIdOpResult.Success)
            {
                // Only the status crosses over through the implicit conversion; the Exception of
                // the failed ID result is not returned.
                return createDownloadIdOpResult.Status;
            }

            // The request must derive the running job's own ID; a request naming other apps fails
            // with InternalError and leaves the current job running.
            if (createDownloadIdOpResult.RetValue != _currentDownloadJob.DownloadId)
            {
                Logger.GetInstance(typeof(DownloadManager)).Error("Error: App is not downloading.");
                return DownloadStatus.InternalError;
            }

            // Stop is requested and Success returned at once; the job's handling of the stop is
            // not awaited here.
            _currentDownloadJob.Stop();

            return DownloadStatus.Success;
        }

        /// <summary>
        /// Stops whatever job is running, without matching a download ID.
        /// </summary>
        public OperationResult StopDownload()
        {
            if (_currentDownloadJob == null || !IsDownloading)
            {
                Logger.GetInstance(typeof(DownloadManager)).Error("Error: there is no job downloading.");
                return DownloadStatus.InternalError;
            }

            _currentDownloadJob.Stop();

            return DownloadStatus.Success;
        }

        /// <summary>
        /// Removes the cached job for the request's ID. Another job may be running meanwhile; only
        /// a running job with this same ID blocks the reset.
        /// </summary>
        public OperationResult ResetDownload(List<DownloadInfo> downloadInfos)
        {
            OperationResult<string> createDownloadIdOpResult = Utils.CreateDownloadId(downloadInfos);

            if (!createDownloadIdOpResult.Success)
            {
                return createDownloadIdOpResult.Status;
            }

            string downloadId = createDownloadIdOpResult.RetValue;

            if (IsDownloading)
            {
                // cannot reset downloaded job while downloading
                if (_currentDownloadJob?.DownloadId == downloadId)
                {
                    Logger.GetInstance(typeof(DownloadManager)).Error("Error: cannot reset while downloading.");
                    return DownloadStatus.InternalError;
                }
            }

            Utils.DeleteCachedDownloadJob(downloadId);

            return DownloadStatus.Success;
        }

        /// <summary>
        /// False when no job has been started on this manager; otherwise asks the last started job,
        /// which stays current after it ends.
        /// </summary>
        public bool IsDownloading => _currentDownloadJob?.IsDownloading() ?? false;

        /// <summary>
        /// Instances is read and written under InstanceLock, but the subclass constructor is invoked
        /// without holding it. An entry already stored under the key is never replaced, and that
        /// stored entry is what every caller returns.
        /// </summary>
        private static DownloadManager DoGetInstance(Type type)
        {
            // Only a null type reaches this; _defaultType starts non-null and Register<T> always
            // passes typeof(T).
            if (type == null)
            {
                throw new ArgumentException("Invalid arguments to get download manager instance");
            }

            // Key is the full type name plus an underscore, for example type N.M gives "N.M_".
            string instKey = type.FullName + '_';
            DownloadManager instance = null;

            lock (InstanceLock)
            {
                if (Instances.ContainsKey(instKey))
                {
                    instance = Instances[instKey];
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(DownloadManager)).Info($"Initializing {instKey}...");
                // GetConstructor(Type.EmptyTypes) finds only a public parameterless constructor; a
                // type without one yields null and falls through to DefaultDownloadManager below.
                ConstructorInfo constructorInfo = type.GetConstructor(Type.EmptyTypes);
                if (constructorInfo != null)
                {
                    // constructor should be called outside the lock
                    instance = (DownloadManager)constructorInfo.Invoke(null);
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(DownloadManager)).Info($@"Initializing {typeof(DefaultDownloadManager).FullName}...");
                // This fallback is stored under the requested type's key, so for a type without a
                // public parameterless constructor every later call returns this same
                // DefaultDownloadManager.
                instance = new DefaultDownloadManager();
            }

            // When another thread stored an instance meanwhile, the instance built by this call is
            // dropped without being used.
            lock (InstanceLock)
            {
                if (!Instances.ContainsKey(instKey))
                {
                    Instances.Add(instKey, instance);
                }
                else
                {
                    instance = Instances[instKey];
                }
            }

            return instance;
        }

        /// <summary>
        /// The whole setup runs under _startDownloadLock, so two callers cannot both pass the
        /// IsDownloading check and each install a job. StartAsync is only scheduled inside the lock
        /// and runs later on the thread pool.
        /// </summary>
        private OperationResult<string> StartDownload(AccountProxy accountProxy, List<DownloadInfo> downloadInfos)
        {
            string downloadId;
            DownloadJob currentDownloadJob;

            lock (_startDownloadLock)
            {
                OperationResult<string> createDownloadIdOpResult = Utils.CreateDownloadId(downloadInfos);

                if (!createDownloadIdOpResult.Success)
                {
                    return createDownloadIdOpResult.Status;
                }

                downloadId = createDownloadIdOpResult.RetValue;

                // The same ID gets SameJobDownloading, so callers can tell a repeated request
                // apart from a clash with another job, which gets InternalError.
                if (IsDownloading)
                {
                    // check whether the same job is a currently downloading
                    if (downloadId == _currentDownloadJob.DownloadId)
                    {
                        Logger.GetInstance(typeof(DownloadManager)).Error($"Error: same job already downloading: {downloadId}");
                        return DownloadStatus.SameJobDownloading;
                    }

                    Logger.GetInstance(typeof(DownloadManager)).Error($"Error: already a job downloading: {_currentDownloadJob.DownloadId}");
                    return DownloadStatus.InternalError;
                }

                // A cached job that is unfinished and unchanged is reused as is; a finished job,
                // or one whose entries differ from the request, has its infos reset; no cache
                // means a new job from the subclass.
                currentDownloadJob = GetDownloadJobFromCache(downloadId);

                if (currentDownloadJob == null)
                {
                    currentDownloadJob = OnCreateDownloadJob(downloadInfos);
                }
                else if (currentDownloadJob.IsCompleted())
                {
                    Logger.GetInstance(typeof(DownloadManager)).Info("Reset download info for downloaded apps.");
                    currentDownloadJob.ResetDownloadInfos(downloadInfos);
                }
                else if (IsDownloadInfosChanged(currentDownloadJob, downloadInfos))
                {
                    Logger.GetInstance(typeof(DownloadManager)).Info("Reset download info for different folder path or enable/disable.");
                    currentDownloadJob.ResetDownloadInfos(downloadInfos);
                }

                // Reporters are set on every start, so a job loaded from cache reports through
                // this manager's broadcasters too.
                currentDownloadJob.SetDownloadProgressReporter(_downloadProgressBroadcaster);
                currentDownloadJob.SetDownloadEventReporter(_downloadEventBroadcaster);
                // Flag set and job published before the lock is released, so a caller entering the
                // lock next finds this job as _currentDownloadJob when it checks IsDownloading.
                currentDownloadJob.SetIsDownload(true);

                _currentDownloadJob = currentDownloadJob;

                // Fire and forget: the ID is returned without waiting, and outcomes reach callers
                // only through listeners.
                Task.Run(async () =>
                {
                    try
                    {
                        await currentDownloadJob.StartAsync(accountProxy).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Logger.GetInstance(typeof(DownloadManager)).Fatal($"Uncaught error at DownloadJob.StartAsync: {ex}");
                        // An exception escaping StartAsync clears the job's flag and becomes a
                        // DownloadTerminatedError event with InternalError. This call goes
                        // straight to BroadcastDownloadEvent on the pool thread rather than
                        // through the Progress broadcaster's captured context.
                        currentDownloadJob?.SetIsDownload(false);
                        BroadcastDownloadEvent(new EventInfo(downloadId, null, DownloadEvent.DownloadTerminatedError,
                            new OperationResult(DownloadStatus.InternalError, ex)));
                    }
                });
            }
            return new OperationResult<string>(downloadId);
        }

        private DownloadJob GetDownloadJobFromCache(string downloadId)
        {
            // Cache file is "<downloadId>.bin" directly inside DownloadConfig.DownloadCacheFolder.
            string downloadJobFilePath = Path.Combine(DownloadConfig.DownloadCacheFolder, $"{downloadId}.bin");

            if (File.Exists(downloadJobFilePath))
            {
                return OnDeserializeDownloadJob(downloadJobFilePath);
            }

            return null;
        }

        /// <summary>
        /// True if any app already in the job is missing from the request, or differs in IsEnabled
        /// or FolderPath; entries are matched by AppId, Version and Branch. Example: the job holds
        /// A 1.0 enabled in folder F; a request with A 1.0 enabled in G returns true. A request
        /// with the same A plus a new app B returns false, since only the job's own entries are
        /// checked. Paths compare case-sensitively, and SiblingFolderPath and SiblingDownloadEpoch
        /// are not compared.
        /// </summary>
        private static bool IsDownloadInfosChanged(DownloadJob downloadJob, List<DownloadInfo> downloadInfos)
        {
            return downloadJob.GetDownloadInfos().Any(existingDownloadInfo =>
            {
                var downloadInfo = downloadInfos.FirstOrDefault(candidate =>
                    existingDownloadInfo.AppId == candidate.AppId
                    && existingDownloadInfo.Version == candidate.Version
                    && existingDownloadInfo.Branch == candidate.Branch);

                if (downloadInfo == null)
                {
                    return true;
                }

                return downloadInfo.IsEnabled != existingDownloadInfo.IsEnabled || downloadInfo.FolderPath != existingDownloadInfo.FolderPath;
            });
        }

        private void BroadcastDownloadProgress(ProgressInfo progressInfo)
        {
            if (_downloadProgressListeners == null)
            {
                return;
            }

            // Iterates a copy, so removing a failing listener does not break the loop; a listener
            // that throws once is dropped and gets no later reports.
            foreach (var progress in _downloadProgressListeners.ToList())
            {
                try
                {
                    progress.Report(progressInfo);
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(DownloadManager)).Error($"BroadcastDownloadProgress error, will remove this listener.", ex);
                    _downloadProgressListeners.Remove(progress);
                }
            }
        }

        private void BroadcastDownloadEvent(EventInfo eventInfo)
        {
            if (_downloadEventListeners == null)
            {
                return;
            }

            // Same snapshot and removal rule as BroadcastDownloadProgress; the two lists are
            // separate, so a listener dropped here stays in the progress list if it was added
            // there too.
            foreach (var progress in _downloadEventListeners.ToList())
            {
                try
                {
                    progress.Report(eventInfo);
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(DownloadManager)).Error($"BroadcastDownloadEvent error, will remove this listener.", ex);
                    _downloadEventListeners.Remove(progress);
                }
            }
        }

        /// <summary>
        /// Handed to each started job as its reporters; they forward to the Broadcast methods on
        /// the context captured in the constructor.
        /// </summary>
        private readonly IProgress<ProgressInfo> _downloadProgressBroadcaster;
        private readonly IProgress<EventInfo> _downloadEventBroadcaster;

        /// <summary>
        /// Last job started by this manager; it is replaced on each successful StartDownload.
        /// </summary>
        private DownloadJob _currentDownloadJob;
        private readonly List<IProgress<ProgressInfo>> _downloadProgressListeners = new List<IProgress<ProgressInfo>>();
        private readonly List<IProgress<EventInfo>> _downloadEventListeners = new List<IProgress<EventInfo>>();
        /// <summary>
        /// Serializes StartDownload calls only; StopDownload and ResetDownload do not take it.
        /// </summary>
        private readonly object _startDownloadLock = new object();
    }
}
