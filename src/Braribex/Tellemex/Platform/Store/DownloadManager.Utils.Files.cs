/*
 * Provides the download manager's helpers. It builds a SHA-1 identifier for a set of downloads,
 * verifies finished files by size and by MD5 or SHA-256 hash, creates directories (optionally with
 * access rules), checks free disk space, and runs async work with a concurrency cap. It also maps
 * exceptions to DownloadStatus values and turns server JSON into priority-ordered CDN target or
 * download-source lists. Most methods catch their own exceptions, log through Logger and return an
 * OperationResult instead of throwing, and DownloadErrorToOperationResult is the shared exception
 * classifier several of them call. Returning a bare DownloadStatus where an OperationResult is
 * declared relies on an implicit conversion between the two.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Crypto;
using Braribex.Vita.Core.IO;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using File = System.IO.File;

namespace Braribex.Tellemex.Platform.Store
{
    abstract partial class DownloadManager
    {
        public partial class Utils
        {
            /// <summary>
            /// Builds an ID that does not depend on the caller's list order: entries are sorted by
            /// AppId, each is rendered as "AppId:Branch:Version", the pieces are concatenated with
            /// no separator, and the whole string is SHA-1 hashed to hex. For example, (B,main,2)
            /// and (A,beta,1) give "A:beta:1B:main:2" in either input order. OrderBy is stable, so
            /// entries sharing an AppId keep their input order and then affect the hash. A null
            /// list throws inside OrderBy and comes back as InternalError.
            /// </summary>
            public static OperationResult<string> CreateDownloadId(List<DownloadInfo> downloadInfos)
            {
                var downloadIds = string.Empty;

                try
                {
                    foreach (var downloadInfo in downloadInfos.OrderBy(downloadInfo => downloadInfo.AppId).ToList())
                    {
                        downloadIds += string.Format("{0}:{1}:{2}", downloadInfo.AppId, downloadInfo.Branch, downloadInfo.Version);
                    }

                    var id = Sha1.GetInstance().GenerateInHex(downloadIds);

                    Logger.GetInstance(typeof(Utils)).Info("DownloadIds: " + downloadIds + " Hash: " + id, nameof(CreateDownloadId));

                    return new OperationResult<string>(id);
                }
                catch (Exception exc)
                {
                    // downloadIds holds whatever was concatenated before the failure, which helps
                    // locate the entry that threw.
                    Logger.GetInstance(typeof(Utils)).Error(string.Format("Exception. Error: {0} Exception: {1} DownloadIds: {2}", DownloadStatus.InternalError, exc, downloadIds), nameof(CreateDownloadId));
                    return new OperationResult<string>(DownloadStatus.InternalError, exc);
                }
            }

            /// <summary>
            /// Returns Success only when the file exists, its length equals expectedSize, and its
            /// hash equals expectedHash in the encoding implied by the expected string's length. A
            /// missing file, wrong size, hash mismatch or unsupported algorithm all return
            /// IncorrectFileHashError. A mismatch returns Cancel instead if cancellation was
            /// requested by the time hashing finished. Any exception becomes InternalError.
            /// </summary>
            public static async Task<OperationResult> IsFileFullyDownloadedAsync(string filePath, long expectedSize, string expectedHash, HashAlgorithm hashAlgorithm, CancellationToken cancellationToken)
            {
                // The shared HashCheckSemaphoreSlim limits how many files are hashed at once
                // across all callers. It is acquired before the try, so the finally block releases
                // only a slot that was actually taken. The wait itself is not given the
                // cancellation token.
                await HashCheckSemaphoreSlim.WaitAsync().ConfigureAwait(false);

                var inputMessage = string.Format("FilePath: {0} ExpectedSize: {1} ExpectedHash: {2} Algorithm: {3}", filePath, expectedSize, expectedHash, hashAlgorithm);

                try
                {
                    var fileInfo = new FileInfo(filePath);

                    // A missing file logs nothing and falls through to IncorrectFileHashError.
                    if (fileInfo.Exists)
                    {
                        if (fileInfo.Length == expectedSize)
                        {
                            switch (hashAlgorithm)
                            {
                                case HashAlgorithm.MD5:
                                    // A 128-bit MD5 digest is 32 characters in hex, so that length
                                    // selects hex comparison and any other length is compared as
                                    // Base64. The comparison is exact and case-sensitive, so the
                                    // expected hex must use the same letter case as
                                    // GenerateInHexAsync.
                                    if (expectedHash.Length == 32)
                                    {
                                        if (expectedHash == await Md5.GetInstance().GenerateInHexAsync(fileInfo, cancellationToken).ConfigureAwait(false))
                                        {
                                            return DownloadStatus.Success;
                                        }
                                    }
                                    else
                                    {
                                        if (expectedHash == await Md5.GetInstance().GenerateInBase64Async(fileInfo, cancellationToken).ConfigureAwait(false))
                                        {
                                            return DownloadStatus.Success;
                                        }
                                    }

                                    break;
                                case HashAlgorithm.SHA256:
                                    // A 256-bit SHA-256 digest is 64 characters in hex; any other
                                    // length is compared as Base64.
                                    if (expectedHash.Length == 64)
                                    {
                                        if (expectedHash == await Sha256.GetInstance().GenerateInHexAsync(fileInfo, cancellationToken).ConfigureAwait(false))
                                        {
                                            return DownloadStatus.Success;
                                        }
                                    }
                                    else
                                    {
                                        if (expectedHash == await Sha256.GetInstance().GenerateInBase64Async(fileInfo, cancellationToken).ConfigureAwait(false))
                                        {
                                            return DownloadStatus.Success;
                                        }
                                    }

                                    break;
                                default:
                                    Logger.GetInstance(typeof(Utils)).Error(string.Format("Unsupported hash algorithm {0}", hashAlgorithm), nameof(IsFileFullyDownloadedAsync));
                                    break;
                            }

                            // Checked after hashing so a hash cut short by cancellation is
                            // reported as Cancel rather than as a mismatch.
                            if (cancellationToken.IsCancellationRequested)
                            {
                                return DownloadStatus.Cancel;
                            }

                            Logger.GetInstance(typeof(Utils)).Info(string.Format("{0} incorrect: FilePath: {1}", hashAlgorithm, filePath), nameof(IsFileFullyDownloadedAsync));
                        }
                        else
                        {
                            Logger.GetInstance(typeof(Utils)).Error(string.Format("File size incorrect: {0} actual size: {1}", inputMessage, fileInfo.Length), nameof(IsFileFullyDownloadedAsync));
                        }
                    }

                    // Reached for a missing file, a size difference, or a hash mismatch without
                    // cancellation.
                    return new OperationResult(DownloadStatus.IncorrectFileHashError);
                }
                catch (Exception exc)
                {
                    var result = new OperationResult(DownloadStatus.InternalError, exc);

                    Logger.GetInstance(typeof(Utils)).Error(string.Format("Exception. Error: {0} Exception: {1} {2}", result.Status, exc, inputMessage), nameof(IsFileFullyDownloadedAsync));

                    return result;
                }
                finally
                {
                    // Runs on every exit, including the early Success returns inside the switch,
                    // so the slot is always given back.
                    HashCheckSemaphoreSlim.Release();
                }
            }

            /// <summary>
            /// Ensures the parent directory of a file path exists, not the path itself. For
            /// example, "C:\a\b\file.bin" makes sure "C:\a\b" exists. A null or empty path, or a
            /// root path whose directory name is null, throws a plain Exception that
            /// DownloadErrorToOperationResult maps to InternalError.
            /// </summary>
            public static OperationResult CreateDirectoryIfNecessary(string fullPath)
            {
                try
                {
                    if (string.IsNullOrEmpty(fullPath))
                    {
                        throw new Exception("Parameter *fullPath* is empty.");
                    }

                    var folderPath = Path.GetDirectoryName(fullPath);
                    if (folderPath == null)
                    {
                        throw new Exception("Path.GetDirectoryName return null.");
                    }

                    // Directory.CreateDirectory also creates any missing ancestors, so a deep path
                    // needs only this one call.
                    if (!Directory.Exists(folderPath))
                    {
                        Directory.CreateDirectory(folderPath);
                    }

                    return DownloadStatus.Success;
                }
                catch (Exception exc)
                {
                    var result = DownloadErrorToOperationResult(exc);

                    Logger.GetInstance(typeof(Utils)).Error(string.Format("FullPath: {0} Error: {1} Exception: {2}", fullPath, result.Status, exc), nameof(CreateDirectoryIfNecessary));

                    return result;
                }
            }

            /// <summary>
            /// Starts one ProcessAsync call per item at once and hands each the same semaphore,
            /// sized to maxDegreeOfParallelism, as the shared limiter. Task.WhenAll enumerates
            /// source exactly once. The returned task completes when every item's task has
            /// completed. A negative maxDegreeOfParallelism makes the SemaphoreSlim constructor
            /// throw synchronously, before any item starts.
            /// </summary>
            public static Task ParallelForEachAsync<TSource>(IEnumerable<TSource> source, Func<TSource, Task<OperationResult>> taskSelector, Action<TSource, OperationResult> resultProcessor, int maxDegreeOfParallelism)
            {
                var maxTasksSemaphore = new SemaphoreSlim(maxDegreeOfParallelism);

                var resultTask = Task.WhenAll(source.Select(item => ProcessAsync(item, taskSelector, resultProcessor, maxTasksSemaphore)));

                // Disposal is chained after every item finishes, so the semaphore outlives all
                // ProcessAsync calls that share it; the continuation itself is not returned to the
                // caller.
                resultTask.ContinueWith(_ => maxTasksSemaphore.Dispose());

                return resultTask;
            }

            /// <summary>
            /// Same flow as the overload above, for selectors whose results carry a typed value.
            /// </summary>
            public static Task ParallelForEachAsync<TSource, TResult>(IEnumerable<TSource> source, Func<TSource, Task<OperationResult<TResult>>> taskSelector, Action<TSource, OperationResult<TResult>> resultProcessor, int maxDegreeOfParallelism)
            {
                var maxTasksSemaphore = new SemaphoreSlim(maxDegreeOfParallelism);

                var resultTask = Task.WhenAll(source.Select(item => ProcessAsync(item, taskSelector, resultProcessor, maxTasksSemaphore)));

                resultTask.ContinueWith(_ => maxTasksSemaphore.Dispose());

                return resultTask;
            }

            /// <summary>
            /// Compares the free space on the volume holding path with spaceRequired × ratio,
            /// rounded up. For example, 1,000 bytes at ratio 1.5 needs 1,500, so 1,499 free gives
            /// OutOfFreeSpaceError. An available-space value of -1 is let through as Success.
            /// Exceptions are classified by DownloadErrorToOperationResult.
            /// </summary>
            public static OperationResult IsDiskSpaceEnough(long spaceRequired, double ratio, string path)
            {
                Logger.GetInstance(typeof(Utils)).Info(string.Format("IsDiskSpaceEnough started. spaceRequired: {0} path: {1}", spaceRequired, path), nameof(IsDiskSpaceEnough));

                try
                {
                    var availableSpace = FileSystemManager.GetDiskFreeSpaceFor(new DirectoryInfo(path));
                    // The product is computed in double, then Math.Ceiling keeps a fractional byte
                    // count from rounding down below what is needed.
                    var requiredSpace = (long)Math.Ceiling(spaceRequired * ratio);
                    var result = availableSpace == -1 || availableSpace >= requiredSpace ? DownloadStatus.Success : DownloadStatus.OutOfFreeSpaceError;

                    Logger.GetInstance(typeof(Utils)).Info(string.Format("SpaceRequired: {0} Ratio: {1} FreeDiskSpace: {2} Path: {3} Result: {4}", spaceRequired, ratio, availableSpace, path, result), nameof(IsDiskSpaceEnough));
                    return result;
                }
                catch (Exception exc)
                {
                    var result = DownloadErrorToOperationResult(exc);

                    Logger.GetInstance(typeof(Utils)).Error(string.Format("Exception. Error: {0} Exception: {1}", result.Status, exc), nameof(IsDiskSpaceEnough));

                    return result;
                }
            }

            /// <summary>
            /// Creates a directory with an access control list built from up to three rules, or
            /// rewrites an existing directory's list when a requested rule is not present. A null
            /// right leaves its rule out. With checkExistingFolderRight false, an existing
            /// directory is returned as Success untouched. These calls use Windows access control
            /// types.
            /// </summary>
            public static OperationResult CreateDirWithAccessRight(string folderPath, FileSystemRights? adminRight, FileSystemRights? authenticatedUserRight, FileSystemRights? creatorRight, bool checkExistingFolderRight)
            {
                FileSystemAccessRule adminAccessRule;
                FileSystemAccessRule authenticatedUserAccessRule;
                FileSystemAccessRule creatorAccessRule;
                try
                {
                    if (!checkExistingFolderRight && Directory.Exists(folderPath))
                    {
                        return DownloadStatus.Success;
                    }

                    // The rules are built before the existence check because both the comparison
                    // and the rebuild branches need them.
                    adminAccessRule = adminRight == null ? null : GetAdminAccessRule(adminRight.Value);

                    authenticatedUserAccessRule = authenticatedUserRight == null ? null : GetAuthenticatedUserAccessRule(authenticatedUserRight.Value);

                    creatorAccessRule = creatorRight == null ? null : GetCreatorAccessRule(creatorRight.Value);

                    var directoryInfo = new DirectoryInfo(folderPath);
                    if (directoryInfo.Exists)
                    {
                        // Gathers both explicit and inherited rules, with identities resolved to
                        // NTAccount names, so they can be compared by name with the requested
                        // rules' translated identities.
                        var currentDirAccessRules = directoryInfo.GetAccessControl().GetAccessRules(true, true, typeof(NTAccount)).Cast<FileSystemAccessRule>().ToList();

                        // A requested rule counts as present only if some current rule has exactly
                        // the same FileSystemRights value (a broader right does not match) for the
                        // same account name. The ?? 0 fallback is never used because a non-null
                        // rule implies a non-null right. A Translate failure throws and ends in
                        // the catch block.
                        if ((adminAccessRule == null || currentDirAccessRules.Any(rule => rule.FileSystemRights == (adminRight ?? 0) && rule.IdentityReference.Value == adminAccessRule.IdentityReference.Translate(typeof(NTAccount)).Value)) &&
                            (authenticatedUserAccessRule == null || currentDirAccessRules.Any(rule => rule.FileSystemRights == (authenticatedUserRight ?? 0) && rule.IdentityReference.Value == authenticatedUserAccessRule.IdentityReference.Translate(typeof(NTAccount)).Value)) &&
                            (creatorAccessRule == null || currentDirAccessRules.Any(rule => rule.FileSystemRights == (creatorRight ?? 0) && rule.IdentityReference.Value == creatorAccessRule.IdentityReference.Translate(typeof(NTAccount)).Value)))
                        {
                        }
                        else
                        {
                            // Reached when at least one requested rule is absent. A fresh
                            // DirectorySecurity holding only the requested rules is applied to the
                            // directory.
                            var accessSecurity = new DirectorySecurity();
                            if (adminAccessRule != null)
                            {
                                accessSecurity.AddAccessRule(adminAccessRule);
                            }

                            if (authenticatedUserAccessRule != null)
                            {
                                accessSecurity.AddAccessRule(authenticatedUserAccessRule);
                            }

                            if (creatorAccessRule != null)
                            {
                                accessSecurity.AddAccessRule(creatorAccessRule);
                            }

                            directoryInfo.SetAccessControl(accessSecurity);
                        }
                    }
                    else
                    {
                        var accessSecurity = new DirectorySecurity();
                        if (adminAccessRule != null)
                        {
                            accessSecurity.AddAccessRule(adminAccessRule);
                        }

                        if (authenticatedUserAccessRule != null)
                        {
                            accessSecurity.AddAccessRule(authenticatedUserAccessRule);
                        }

                        if (creatorAccessRule != null)
                        {
                            accessSecurity.AddAccessRule(creatorAccessRule);
                        }

                        // The directory must exist before SetAccessControl can apply to it, so it
                        // is created first and then given the rules.
                        directoryInfo.Create();
                        directoryInfo.SetAccessControl(accessSecurity);
                    }
                }
                catch (Exception exc)
                {
                    var result = DownloadErrorToOperationResult(exc);

                    Logger.GetInstance(typeof(Utils)).Error(string.Format("FolderPath: {0} Error: {1} Exception: {2}", folderPath, result.Status, exc), nameof(CreateDirWithAccessRight));

                    return result;
                }

                // Also reached when every requested rule was already present and nothing was
                // changed.
                return DownloadStatus.Success;
            }

            /// <summary>
            /// Classifies an exception into a DownloadStatus. A requested cancellation token wins
            /// first, so a user cancel is reported as Cancel rather than Timeout. Only one level of
            /// InnerException is unwrapped, and the outer type is ignored when an inner one exists.
            /// For example, an IOException wrapping a SocketException yields ServerConnectionError.
            /// Each result keeps the original exc, not the unwrapped one. exc must not be null,
            /// since its InnerException is read without a check.
            /// </summary>
            public static OperationResult DownloadErrorToOperationResult(Exception exc, CancellationToken? cancellationToken = null)
            {
                if (cancellationToken != null)
                {
                    if (cancellationToken.Value.IsCancellationRequested)
                    {
                        return DownloadStatus.Cancel;
                    }
                }

                var exception = exc;
                if (exc.InnerException != null)
                {
                    exception = exc.InnerException;
                }

                // Reached only when no cancellation token was given or it was not cancelled, so a
                // cancelled task here is treated as a timeout; HttpClient reports its timeouts as
                // TaskCanceledException.
                if (exception is TaskCanceledException || exception is OperationCanceledException)
                {
                    return new OperationResult(DownloadStatus.TimeoutError, exc);
                }

                var httpStatusErrorException = exception as HttpStatusErrorException;
                if (httpStatusErrorException != null)
                {
                    Logger.GetInstance(typeof(Utils)).Error(string.Format("Found a HttpStatusErrorException: {0} => return {1}", httpStatusErrorException.HttpStatusCode.ToString(), DownloadStatus.ServerResponseError), nameof(DownloadErrorToOperationResult));

                    return new OperationResult(DownloadStatus.ServerResponseError, exc);
                }

                var webException = exception as WebException;
                if (webException != null)
                {
                    // A WebException carrying an HttpWebResponse means the server answered with an
                    // error status; without one, the request never got a response.
                    var httpWebResponse = webException.Response as HttpWebResponse;

                    if (httpWebResponse != null)
                    {
                        Logger.GetInstance(typeof(Utils)).Error(string.Format("Found a HttpStatusCode: {0} => return {1}", httpWebResponse.StatusCode.ToString(), DownloadStatus.ServerResponseError), nameof(DownloadErrorToOperationResult));

                        return new OperationResult(DownloadStatus.ServerResponseError, exc);
                    }

                    Logger.GetInstance(typeof(Utils)).Error(string.Format("Found a WebExceptionStatus: {0} => return {1}", webException.Status.ToString(), DownloadStatus.ServerConnectionError), nameof(DownloadErrorToOperationResult));

                    return new OperationResult(DownloadStatus.ServerConnectionError, exc);
                }

                var socketException = exception as System.Net.Sockets.SocketException;
                if (socketException != null)
                {
                    Logger.GetInstance(typeof(Utils)).Error(string.Format("Found a SocketErrorCode: {0} => return {1}", socketException.SocketErrorCode.ToString(), DownloadStatus.ServerConnectionError), nameof(DownloadErrorToOperationResult));

                    return new OperationResult(DownloadStatus.ServerConnectionError, exc);
                }

                if (exception is HttpRequestException)
                {
                    return new OperationResult(DownloadStatus.ServerConnectionError, exc);
                }

                if (exception is IOException)
                {
                    // The unwrapped exception's HResult is tested, so a disk-full error nested one
                    // level inside another exception is still recognized.
                    if (IsDiskFullException(exception))
                    {
                        return new OperationResult(DownloadStatus.OutOfFreeSpaceError, exc);
                    }

                    return new OperationResult(DownloadStatus.DiskIOException, exc);
                }

                return new OperationResult(DownloadStatus.InternalError, exc);
            }

            /// <summary>
            /// Matches the exception's HResult against two disk-full codes, written in the 0x8007
            /// Win32-wrapped HRESULT form. The unchecked cast lets these unsigned literals be
            /// stored as negative ints. Any other code, or a failure while reading HResult, gives
            /// false.
            /// </summary>
            public static bool IsDiskFullException(Exception ex)
            {
                try
                {
                    return ex.HResult == unchecked((int)0x80070070L) || ex.HResult == unchecked((int)0x80070027L);
                }
                catch (Exception)
                {
                }

                return false;
            }

            /// <summary>
            /// Parses an array of objects with "method", "priority" and "target" fields. It keeps
            /// entries whose method equals downloadMethod exactly, whose priority is positive and
            /// whose target is non-empty. The first occurrence of each target wins, even if a later
            /// duplicate has a higher priority. Targets are returned in descending priority, and
            /// ties keep their JSON order because OrderByDescending is stable. For example, a(1),
            /// b(5), a(3) gives ["b","a"]. An array with no matches yields Success with an empty
            /// list, and any parsing exception becomes ServerResponseError.
            /// </summary>
            public static OperationResult<List<string>> GetCdnTargetsFromNetMethod(JsonArray jsonArray, string downloadMethod)
            {
                if (jsonArray == null)
                {
                    var operationResult = new OperationResult<List<string>>(DownloadStatus.ServerResponseError, new Exception("Parameter *jsonArray* is null."));

                    Logger.GetInstance(typeof(Utils)).Error(string.Format("Function input null. Error: {0} Exception: {1}", operationResult.Status, operationResult.Exception), nameof(GetCdnTargetsFromNetMethod));

                    return operationResult;
                }

                try
                {
                    var targetPriorityList = new List<Tuple<string, int>>();
                    var jsonArraySize = jsonArray.Size();
                    for (var i = 0; i < jsonArraySize; ++i)
                    {
                        var jsonObject = jsonArray.ParseJsonObject(i);
                        var method = jsonObject.ParseString("method");
                        var priority = jsonObject.ParseInt("priority");
                        var target = jsonObject.ParseString("target");

                        // !All(item != target) means the target is already listed, which is how
                        // duplicates are skipped.
                        if (priority <= 0 || string.IsNullOrEmpty(target) || method != downloadMethod || !targetPriorityList.All(targetPriority => targetPriority.Item1 != target))
                        {
                            continue;
                        }

                        targetPriorityList.Add(new Tuple<string, int>(target, priority));
                    }

                    var cdnTargetList = targetPriorityList.OrderByDescending(targetPriority => targetPriority.Item2).Select(targetPriority => targetPriority.Item1).ToList();

                    Logger.GetInstance(typeof(Utils)).Info("DownloadMethod: " + downloadMethod + " CdnTargetList: [" + string.Join(",", cdnTargetList) + "]", nameof(GetCdnTargetsFromNetMethod));

                    return new OperationResult<List<string>>(cdnTargetList);
                }
                catch (Exception exc)
                {
                    var result = new OperationResult<List<string>>(DownloadStatus.ServerResponseError, exc);

                    Logger.GetInstance(typeof(Utils)).Error(string.Format("Json parsing Error: {0} Exception: {1}", result.Status, result.Exception), nameof(GetCdnTargetsFromNetMethod));

                    return result;
                }
            }

            /// <summary>
            /// Same filtering and ordering as GetCdnTargetsFromNetMethod, applied to the object's
            /// "methods" array. Here a missing or empty array is an error rather than an empty
            /// success.
            /// </summary>
            public static OperationResult<List<string>> GetCdnTargetsFromNetMethodV2(JsonObject jsonObject, string downloadMethod)
            {
                if (jsonObject == null)
                {
                    var operationResult = new OperationResult<List<string>>(DownloadStatus.ServerResponseError, new Exception("Parameter *jsonObject* is null."));

                    Logger.GetInstance(typeof(Utils)).Error(string.Format("Function input null. Error: {0} Exception: {1}", operationResult.Status, operationResult.Exception), nameof(GetCdnTargetsFromNetMethodV2));

                    return operationResult;
                }

                try
                {
                    // Read inside the try so a parsing failure on "methods" is also reported as
                    // ServerResponseError.
                    var methodsArray = jsonObject.ParseJsonArray("methods");

                    if (methodsArray == null || methodsArray.Size() == 0)
                    {
                        var operationResult = new OperationResult<List<string>>(DownloadStatus.ServerResponseError, new Exception("Parameter *methods* is null."));

                        Logger.GetInstance(typeof(Utils)).Error(string.Format("Function input null. Error: {0} Exception: {1}", operationResult.Status, operationResult.Exception), nameof(GetCdnTargetsFromNetMethodV2));

                        return operationResult;
                    }

                    var targetPriorityList = new List<Tuple<string, int>>();
                    var jsonArraySize = methodsArray.Size();
                    for (var i = 0; i < jsonArraySize; ++i)
                    {
                        var jsonObjectItem = methodsArray.ParseJsonObject(i);
                        var method = jsonObjectItem.ParseString("method");
                        var priority = jsonObjectItem.ParseInt("priority");
                        var target = jsonObjectItem.ParseString("target");

                        if (priority <= 0 || string.IsNullOrEmpty(target) || method != downloadMethod || !targetPriorityList.All(targetPriority => targetPriority.Item1 != target))
                        {
                            continue;
                        }

                        targetPriorityList.Add(new Tuple<string, int>(target, priority));
                    }

                    var cdnTargetList = targetPriorityList.OrderByDescending(targetPriority => targetPriority.Item2).Select(targetPriority => targetPriority.Item1).ToList();

                    Logger.GetInstance(typeof(Utils)).Info("DownloadMethod: " + downloadMethod + " CdnTargetList: [" + string.Join(",", cdnTargetList) + "]", nameof(GetCdnTargetsFromNetMethodV2));

                    return new OperationResult<List<string>>(cdnTargetList);
                }
                catch (Exception exc)
                {
                    var result = new OperationResult<List<string>>(DownloadStatus.ServerResponseError, exc);

                    Logger.GetInstance(typeof(Utils)).Error(string.Format("Json parsing Error: {0} Exception: {1}", result.Status, result.Exception), nameof(GetCdnTargetsFromNetMethodV2));

                    return result;
                }
            }

            /// <summary>
            /// jsonObject must be non-null, since it is read before any try block. Only a missing
            /// "methods" array is rejected here. An empty array is passed on and yields an empty
            /// list, unlike GetCdnTargetsFromNetMethodV2.
            /// </summary>
            public static OperationResult<List<Type>> GetDownloadSourcesFromNetMethodV2(JsonObject jsonObject, Dictionary<string, Type> availableDownloadSourceDictionary)
            {
                var downloadSourcesArray = jsonObject.ParseJsonArray("methods");
                if (downloadSourcesArray == null)
                {
                    return new OperationResult<List<Type>>(DownloadStatus.ServerResponseError);
                }

                return GetDownloadSourcesFromNetMethod(downloadSourcesArray, availableDownloadSourceDictionary);
            }

            /// <summary>
            /// Maps each entry's "method" name to a Type through availableDownloadSourceDictionary,
            /// then orders the Types by descending priority, with stable ties. Entries with a
            /// non-positive priority or an unknown name are skipped. So are entries whose Type was
            /// already added, so two names mapping to one Type keep the first. A null method name
            /// makes Dictionary.ContainsKey throw, and that ends as ServerResponseError.
            /// </summary>
            public static OperationResult<List<Type>> GetDownloadSourcesFromNetMethod(JsonArray jsonArray, Dictionary<string, Type> availableDownloadSourceDictionary)
            {
                if (jsonArray == null)
                {
                    var operationResult = new OperationResult<List<Type>>(DownloadStatus.ServerResponseError, new Exception("Parameter *jsonArray* is null."));

                    Logger.GetInstance(typeof(Utils)).Error(string.Format("Function input null. Error: {0} Exception: {1}", operationResult.Status, operationResult.Exception), nameof(GetDownloadSourcesFromNetMethod));

                    return operationResult;
                }

                try
                {
                    var methodPriorityList = new List<Tuple<Type, int>>();
                    var jsonArraySize = jsonArray.Size();
                    for (var i = 0; i < jsonArraySize; ++i)
                    {
                        var jsonObject = jsonArray.ParseJsonObject(i);
                        var method = jsonObject.ParseString("method");
                        var priority = jsonObject.ParseInt("priority");

                        // The duplicate check compares mapped Types, not names, so aliases of the
                        // same source are collapsed.
                        if (priority <= 0 || !availableDownloadSourceDictionary.ContainsKey(method) || methodPriorityList.Any(methodPriority => methodPriority.Item1 == availableDownloadSourceDictionary[method]))
                        {
                            continue;
                        }

                        methodPriorityList.Add(new Tuple<Type, int>(availableDownloadSourceDictionary[method], priority));
                    }

                    var downloadSources = methodPriorityList.OrderByDescending(methodPriority => methodPriority.Item2).Select(methodPriority => methodPriority.Item1).ToList();

                    // Logs each Type's FullName, which shows exactly which source classes were
                    // chosen and in what order.
                    Logger.GetInstance(typeof(Utils)).Info("DownloadSources: [" + string.Join(",", downloadSources.Select(t => t.FullName)) + "]", nameof(GetDownloadSourcesFromNetMethod));

                    return new OperationResult<List<Type>>(downloadSources);
                }
                catch (Exception exc)
                {
                    var result = new OperationResult<List<Type>>(DownloadStatus.ServerResponseError, exc);

                    Logger.GetInstance(typeof(Utils)).Error(string.Format("Json parsing error. Error: {0} Exception: {1}", result.Status, result.Exception), nameof(GetDownloadSourcesFromNetMethod));

                    return result;
                }
            }
        }
    }
}
