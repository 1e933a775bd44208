/*
 * Turns server JSON replies and manifest files into typed download data, then checks and adjusts
 * the files already on disk. The parsers read a bi tag, a parallel count, a files URL, chunk parts
 * and file items. Each returns an OperationResult that holds either the value or
 * DownloadStatus.ServerResponseError, and callers pass a failure on by wrapping it in a new
 * result. GetFileItemsFromUpdateV3 either fetches a file list from a filesUrl or downloads and
 * unzips a manifest, then parses it. The disk helpers mark items whose size and hash already
 * match, delete files not marked as downloaded, and drop deny-execute rules on .exe files; each
 * checks its paths with IsPathInsideFolder before touching them.
 */
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Identity;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Braribex.Tellemex.Platform.Store
{
    internal abstract partial class DownloadManager
    {
        public partial class Utils
        {
            /// <summary>
            /// Reads "bi_tag" from a net-method reply. A null or empty tag is rejected as
            /// ServerResponseError, so on success RetValue is a non-empty string. Any exception
            /// thrown while parsing is also mapped to ServerResponseError and logged.
            /// </summary>
            public static OperationResult<string> GetBiTagFromNetMethodV2(JsonObject jsonObject)
            {
                if (null == jsonObject)
                {
                    var opResult = new OperationResult<string>(DownloadStatus.ServerResponseError, new Exception("Parameter *jsonObject* is null."));
                    Logger.GetInstance(typeof(Utils)).Error($"Function input null. Error: {opResult.Status} Exception: {opResult.Exception}", "GetBiTagFromNetMethodV2");
                    return opResult;
                }

                try
                {
                    var biTag = jsonObject.ParseString("bi_tag");
                    if (string.IsNullOrEmpty(biTag))
                    {
                        var opResult = new OperationResult<string>(DownloadStatus.ServerResponseError, new Exception("Parameter *bi_tag* is null or empty."));
                        Logger.GetInstance(typeof(Utils)).Error($"Function input null. Error: {opResult.Status} Exception: {opResult.Exception}", "GetBiTagFromNetMethodV2");
                        return opResult;
                    }

                    return new OperationResult<string>(biTag);
                }
                catch (Exception ex)
                {
                    var opResult = new OperationResult<string>(DownloadStatus.ServerResponseError, ex);
                    Logger.GetInstance(typeof(Utils)).Error($"Json parsing Error: {opResult.Status} Exception: {opResult.Exception}", "GetBiTagFromNetMethodV2");
                    return opResult;
                }
            }

            /// <summary>
            /// Accepts "parallel" only in the range from 1 to twice the configured plain-HTTP
            /// parallel count. For example, with a configured count of 4, the values 1 to 8 pass,
            /// while 0 or 9 fail with ServerResponseError.
            /// </summary>
            public static OperationResult<int> GetParallelCountFromNetMethodV2(JsonObject jsonObject)
            {
                if (null == jsonObject)
                {
                    var opResult = new OperationResult<int>(DownloadStatus.ServerResponseError, new Exception("Parameter *jsonObject* is null."));
                    Logger.GetInstance(typeof(Utils)).Error($"Function input null. Error: {opResult.Status} Exception: {opResult.Exception}", "GetParallelCountFromNetMethodV2");
                    return opResult;
                }

                try
                {
                    var parallel = jsonObject.ParseInt("parallel");
                    // The upper bound is read from DownloadConfig on each call, so changing the
                    // config changes how much parallelism the server may ask for.
                    if (parallel <= 0 || parallel > DownloadConfig.GetDownloadPlainHttpParallelCount() * 2)
                    {
                        var opResult = new OperationResult<int>(DownloadStatus.ServerResponseError, new Exception($"Parameter *parallel* is not in valid range. ({parallel})"));
                        Logger.GetInstance(typeof(Utils)).Error($"Function input null. Error: {opResult.Status} Exception: {opResult.Exception}", "GetParallelCountFromNetMethodV2");
                        return opResult;
                    }

                    return new OperationResult<int>(parallel);
                }
                catch (Exception ex)
                {
                    var opResult = new OperationResult<int>(DownloadStatus.ServerResponseError, ex);
                    Logger.GetInstance(typeof(Utils)).Error($"Json parsing Error: {opResult.Status} Exception: {opResult.Exception}", "GetParallelCountFromNetMethodV2");
                    return opResult;
                }
            }

            /// <summary>
            /// Finds the files URL for appId. The top-level object is used if its own "appId"
            /// matches; otherwise the first entry of the "dlcs" array whose "appId" matches is
            /// used. Each of these returns ServerResponseError: a null or empty appId, a missing or
            /// empty dlcs array, a matched entry without filesUrl, or no match at all.
            /// </summary>
            public static OperationResult<string> GetFilesUrlFromUpdateV2(JsonObject jsonObject, string appId)
            {
                if (null == jsonObject || string.IsNullOrEmpty(appId))
                {
                    var opResult = new OperationResult<string>(DownloadStatus.ServerResponseError, new Exception("Parameter *jsonObject* / appId is null."));
                    Logger.GetInstance(typeof(Utils)).Error($"Input null error: {opResult.Status} Exception: {opResult.Exception}", "GetFilesUrlFromUpdateV2");
                    return opResult;
                }

                // The top-level object is checked first, so an id that matches it is never looked
                // up in dlcs.
                if (appId == jsonObject.ParseString("appId"))
                {
                    var filesUrl = jsonObject.ParseString("filesUrl");
                    if (string.IsNullOrEmpty(filesUrl))
                    {
                        var opResult = new OperationResult<string>(DownloadStatus.ServerResponseError, new Exception("filesUrl is null."));
                        Logger.GetInstance(typeof(Utils)).Error($"Error: {opResult.Status} Exception: {opResult.Exception}", "GetFilesUrlFromUpdateV2");
                        return opResult;
                    }

                    return new OperationResult<string>(filesUrl);
                }

                var jsonArrayDlcs = jsonObject.ParseJsonArray("dlcs");
                if (null == jsonArrayDlcs || 0 == jsonArrayDlcs.Size())
                {
                    var opResult = new OperationResult<string>(DownloadStatus.ServerResponseError, new Exception("dlcs is null."));
                    Logger.GetInstance(typeof(Utils)).Error($"Error: {opResult.Status} Exception: {opResult.Exception}", "GetFilesUrlFromUpdateV2");
                    return opResult;
                }

                var cnt = jsonArrayDlcs.Size();
                // The search stops at the first matching DLC. If that entry has an empty filesUrl,
                // an error is returned without trying later entries that have the same appId.
                for (var i = 0; i < cnt; i++)
                {
                    var dlcObject = jsonArrayDlcs.ParseJsonObject(i);
                    if (appId == dlcObject.ParseString("appId"))
                    {
                        var filesUrl = dlcObject.ParseString("filesUrl");

                        if (string.IsNullOrEmpty(filesUrl))
                        {
                            var opResult = new OperationResult<string>(DownloadStatus.ServerResponseError, new Exception("filesUrl in dlc is null."));
                            Logger.GetInstance(typeof(Utils)).Error($"Error: {opResult.Status} Exception: {opResult.Exception}", "GetFilesUrlFromUpdateV2");
                            return opResult;
                        }

                        return new OperationResult<string>(filesUrl);
                    }
                }

                var opResult2 = new OperationResult<string>(DownloadStatus.ServerResponseError, new Exception("filesUrl is null."));
                Logger.GetInstance(typeof(Utils)).Error($"Error: {opResult2.Status} Exception: {opResult2.Exception}", "GetFilesUrlFromUpdateV2");
                return opResult2;
            }

            /// <summary>
            /// Builds one ChunkPartInfo for each entry of chunks.parts; all entries share the
            /// prefix and hash algorithm taken from chunks. A reply without "chunks" is not an
            /// error and returns a successful empty list.
            /// </summary>
            public static OperationResult<List<ChunkPartInfo>> GetChunkPartsFromUpdateV3(JsonObject jsonObject)
            {
                if (null == jsonObject)
                {
                    var opResult = new OperationResult<List<ChunkPartInfo>>(DownloadStatus.ServerResponseError, new Exception("Parameter *jsonObject* is null."));
                    Logger.GetInstance(typeof(Utils)).Error($"Input null error: {opResult.Status} Exception: {opResult.Exception}", "GetChunkPartsFromUpdateV3");
                    return opResult;
                }

                var result = new List<ChunkPartInfo>();

                try
                {
                    var jsonChunks = jsonObject.ParseJsonObject("chunks");
                    if (null == jsonChunks)
                    {
                        return new OperationResult<List<ChunkPartInfo>>(result);
                    }

                    // Slashes are stripped from both ends so the join below puts exactly one
                    // separator between prefix and id. For example, prefix "/game/v1/" and id "c0"
                    // give "game/v1/c0". The id itself is not trimmed here.
                    var prefix = jsonChunks.ParseString("prefix").TrimStart('/').TrimEnd('/');
                    // An unrecognised hashFormat becomes HashAlgorithm.Unknown here without
                    // failing the parse, unlike in GetFileDotJsonFileItemFromUpdateV3.
                    var hashAlgorithm = GetHashAlgorithmWith(jsonChunks.ParseString("hashFormat"));

                    var jsonArrayParts = jsonChunks.ParseJsonArray("parts");
                    var cnt = jsonArrayParts.Size();
                    for (var i = 0; i < cnt; i++)
                    {
                        var jsonChunkPart = jsonArrayParts.ParseJsonObject(i);

                        var id = jsonChunkPart.ParseString("id");
                        var hash = jsonChunkPart.ParseString("hash");
                        var size = jsonChunkPart.ParseLong("size");

                        var url = prefix + "/" + id;
                        result.Add(new ChunkPartInfo(id, hash, url, size, hashAlgorithm));
                    }
                }
                catch (Exception ex)
                {
                    // An exception discards any parts already collected, so the caller gets either
                    // the full list or an error, never a partial list.
                    var opResult = new OperationResult<List<ChunkPartInfo>>(DownloadStatus.ServerResponseError, ex);
                    Logger.GetInstance(typeof(Utils)).Error($"Json parsing error. Exception: {opResult.Exception}", "GetChunkPartsFromUpdateV3");
                    return opResult;
                }

                return new OperationResult<List<ChunkPartInfo>>(result);
            }

            /// <summary>
            /// Parses a file-list reply found at method.http.paths. Each path entry that has a
            /// "file" object becomes a FileItem: RelPath comes from the entry's "id", Url from its
            /// "url", and the hash is always MD5, read from file.md5.
            /// </summary>
            public static OperationResult<List<FileItem>> GetFileItemsFromFilesUrl(JsonObject jsonObject)
            {
                if (null == jsonObject)
                {
                    var opResult = new OperationResult<List<FileItem>>(DownloadStatus.ServerResponseError, new Exception("Parameter *jsonObject* is empty."));
                    Logger.GetInstance(typeof(Utils)).Error($"Input null error: {DownloadStatus.ServerResponseError} Exception: {opResult.Exception}", "GetFileItemsFromFilesUrl");
                    return opResult;
                }

                try
                {
                    var filesList = new List<FileItem>();

                    // If any link in this chained lookup fails with an exception, the catch below
                    // turns it into ServerResponseError.
                    var jsonArrayPaths = jsonObject.ParseJsonObject("method").ParseJsonObject("http").ParseJsonArray("paths");
                    var cnt = jsonArrayPaths.Size();

                    for (var i = 0; i < cnt; i++)
                    {
                        var filesJsonItem = jsonArrayPaths.ParseJsonObject(i);

                        var jsonFile = filesJsonItem.ParseJsonObject("file");
                        // Entries without a file object are skipped silently, so the list can be
                        // shorter than the paths array.
                        if (null == jsonFile)
                        {
                            continue;
                        }

                        var fileItem = new FileItem
                        {
                            RelPath = filesJsonItem.ParseString("id"),
                            Url = filesJsonItem.ParseString("url"),
                            Hash = jsonFile.ParseString("md5"),
                            Size = jsonFile.ParseLong("size"),
                            HashAlgorithm = HashAlgorithm.MD5
                        };

                        filesList.Add(fileItem);
                    }

                    return new OperationResult<List<FileItem>>(filesList);
                }
                catch (Exception ex)
                {
                    var opResult = new OperationResult<List<FileItem>>(DownloadStatus.ServerResponseError, ex);
                    Logger.GetInstance(typeof(Utils)).Error($"Json parsing error. Exception: {ex}", "GetFileItemsFromFilesUrl");
                    return opResult;
                }
            }

            /// <summary>
            /// Resolves the CDN targets stored under "cdn_v2" in the net-method reply, then
            /// delegates. If resolving fails, that result is wrapped and returned before any
            /// network or disk work starts.
            /// </summary>
            public static async Task<OperationResult<List<FileItem>>> GetFileItemsFromUpdateV3WithNetMethodV2(AccountProxy accountProxy, JsonObject jsonObject, string folderPath, JsonObject netMethodV2JsonObject, CancellationToken cancellationToken)
            {
                var cdnResult = GetCdnTargetsFromNetMethodV2(netMethodV2JsonObject, "cdn_v2");
                if (!cdnResult.Success)
                {
                    return new OperationResult<List<FileItem>>(cdnResult);
                }

                return await GetFileItemsFromUpdateV3(accountProxy, jsonObject, folderPath, cdnResult.RetValue, cancellationToken).ConfigureAwait(false);
            }

            /// <summary>
            /// Works one of two ways. When the update has a "filesUrl", the list is fetched and
            /// parsed with GetFileItemsFromFilesUrl without writing to disk. Otherwise the manifest
            /// archive described by chunks.fileInfo is downloaded into ZipDestRelFolder, extracted
            /// into folderPath, and the extracted file is read with GetFileItemsFromFileDotJson. An
            /// exception at any step becomes ServerResponseError.
            /// </summary>
            public static async Task<OperationResult<List<FileItem>>> GetFileItemsFromUpdateV3(AccountProxy accountProxy, JsonObject jsonObject, string folderPath, List<string> cdnV2Targets, CancellationToken cancellationToken)
            {
                try
                {
                    var filesUrl = jsonObject.ParseString("filesUrl");
                    // filesUrl takes priority; the chunk-manifest path runs only when filesUrl is
                    // absent or empty.
                    if (!string.IsNullOrEmpty(filesUrl))
                    {
                        // A failed fetch is passed on with its own status by wrapping it in the
                        // list-typed result.
                        var opResult2 = await WebService.GetFileListAsync(accountProxy, filesUrl, cancellationToken).ConfigureAwait(false);
                        if (!opResult2.Success)
                        {
                            return new OperationResult<List<FileItem>>(opResult2);
                        }

                        var opResult3 = GetFileItemsFromFilesUrl(opResult2.RetValue);
                        if (!opResult3.Success)
                        {
                            return new OperationResult<List<FileItem>>(opResult3);
                        }

                        return new OperationResult<List<FileItem>>(opResult3.RetValue);
                    }

                    var fileItemResult = GetFileDotJsonFileItemFromUpdateV3(jsonObject);
                    if (!fileItemResult.Success)
                    {
                        return new OperationResult<List<FileItem>>(fileItemResult);
                    }

                    // RelPath comes from the server, so it is checked against the zip folder
                    // before downloading; an id such as "../x" is rejected here.
                    var zipFolderPath = Path.Combine(folderPath, DownloadConfig.ZipDestRelFolder);
                    if (!IsPathInsideFolder(zipFolderPath, Path.Combine(zipFolderPath, fileItemResult.RetValue.RelPath)))
                    {
                        Logger.GetInstance(typeof(Utils)).Error($"Invalid file path: {fileItemResult.RetValue.RelPath}", "GetFileItemsFromUpdateV3");
                        return DownloadStatus.ServerResponseError;
                    }

                    // The progress callbacks do nothing, so this download reports no progress to
                    // the caller. The new CancellationTokenSource is not kept by this method, so
                    // cancellationToken is the only cancellation this method can pass in.
                    var downloadResult = await WebService.DownloadFile(
                        fileItemResult.RetValue,
                        Path.Combine(folderPath, DownloadConfig.ZipDestRelFolder),
                        cdnV2Targets,
                        (x, y, z) => { },
                        x => { },
                        new CancellationTokenSource(),
                        cancellationToken).ConfigureAwait(false);

                    if (!downloadResult.Success)
                    {
                        return new OperationResult<List<FileItem>>(downloadResult);
                    }

                    // The entries are extracted into folderPath itself, not into the zip folder,
                    // and the overwrite flag replaces files left by an earlier run.
                    using (var archive = ZipFile.OpenRead(Path.Combine(folderPath, DownloadConfig.ZipDestRelFolder, fileItemResult.RetValue.RelPath)))
                    {
                        archive.ExtractToDirectory(folderPath, true);
                    }

                    // The manifest is expected under the archive name minus its last extension,
                    // directly in folderPath; for example "list.json.zip" gives
                    // folderPath/"list.json". If the archive did not contain it,
                    // ServerResponseError is returned.
                    var fileDotJsonPath = Path.Combine(folderPath, Path.GetFileNameWithoutExtension(fileItemResult.RetValue.RelPath));
                    if (!File.Exists(fileDotJsonPath))
                    {
                        return DownloadStatus.ServerResponseError;
                    }

                    var opResult = Utils.GetFileItemsFromFileDotJson(fileDotJsonPath);
                    if (!opResult.Success)
                    {
                        return new OperationResult<List<FileItem>>(opResult);
                    }

                    return new OperationResult<List<FileItem>>(opResult.RetValue);
                }
                catch (Exception ex)
                {
                    var opResult = new OperationResult<List<FileItem>>(DownloadStatus.ServerResponseError, ex);
                    Logger.GetInstance(typeof(Utils)).Error($"Exception: {ex} Status: {opResult.Status}", "GetFileItemsFromUpdateV3");
                    return opResult;
                }
            }

            /// <summary>
            /// Reads a manifest JSON file from disk. The top-level "hashFormat" applies to every
            /// entry of "files", and each entry supplies a path, hash and size. Failures, such as a
            /// missing file or bad JSON, return ServerResponseError with the exception but are not
            /// logged here.
            /// </summary>
            public static OperationResult<List<FileItem>> GetFileItemsFromFileDotJson(string fileDotJsonPath)
            {
                try
                {
                    var fileItems = new List<FileItem>();

                    using (var stream = new StreamReader(fileDotJsonPath))
                    {
                        var content = stream.ReadToEnd();

                        var json = JsonFactory.GetInstance().GetJsonObject(content);
                        var hashAlgorithm = GetHashAlgorithmWith(json.ParseString("hashFormat"));

                        var filesJsonArray = json.ParseJsonArray("files");
                        var cnt = filesJsonArray.Size();

                        for (var i = 0; i < cnt; i++)
                        {
                            var filesJsonItem = filesJsonArray.ParseJsonObject(i);
                            fileItems.Add(new FileItem
                            {
                                RelPath = filesJsonItem.ParseString("path"),
                                Hash = filesJsonItem.ParseString("hash"),
                                Size = filesJsonItem.ParseLong("size"),
                                HashAlgorithm = hashAlgorithm
                            });
                        }
                    }

                    return new OperationResult<List<FileItem>>(fileItems);
                }
                catch (Exception ex)
                {
                    return new OperationResult<List<FileItem>>(DownloadStatus.ServerResponseError, ex);
                }
            }

            /// <summary>
            /// Uses the same manifest layout as GetFileItemsFromFileDotJson and also reads the
            /// integer "beginChunk" and "endChunk" of each file. Failures return
            /// ServerResponseError with the exception and are not logged.
            /// </summary>
            public static OperationResult<List<ChunkFileDotJsonInfo>> GetChunkFileDotJsonInfosFrom(string fileDotJsonPath)
            {
                try
                {
                    var fileItems = new List<ChunkFileDotJsonInfo>();

                    using (var stream = new StreamReader(fileDotJsonPath))
                    {
                        var content = stream.ReadToEnd();

                        var json = JsonFactory.GetInstance().GetJsonObject(content);
                        var hashAlgorithm = GetHashAlgorithmWith(json.ParseString("hashFormat"));

                        var filesJsonArray = json.ParseJsonArray("files");
                        var cnt = filesJsonArray.Size();

                        for (var i = 0; i < cnt; i++)
                        {
                            var filesJsonItem = filesJsonArray.ParseJsonObject(i);
                            fileItems.Add(new ChunkFileDotJsonInfo(
                                filesJsonItem.ParseString("path"),
                                filesJsonItem.ParseString("hash"),
                                filesJsonItem.ParseLong("size"),
                                filesJsonItem.ParseInt("beginChunk"),
                                filesJsonItem.ParseInt("endChunk"),
                                hashAlgorithm));
                        }
                    }

                    return new OperationResult<List<ChunkFileDotJsonInfo>>(fileItems);
                }
                catch (Exception ex)
                {
                    return new OperationResult<List<ChunkFileDotJsonInfo>>(DownloadStatus.ServerResponseError, ex);
                }
            }

            /// <summary>
            /// Describes the manifest archive from chunks.fileInfo. It requires the chunks and
            /// fileInfo objects, a non-empty prefix, hashFormat, id and hash, and a recognised hash
            /// algorithm. Otherwise it returns a status-only ServerResponseError with no exception
            /// and no log entry. Size is not validated.
            /// </summary>
            public static OperationResult<FileItem> GetFileDotJsonFileItemFromUpdateV3(JsonObject jsonObject)
            {
                var jsonChunks = jsonObject.ParseJsonObject("chunks");
                var jsonFileInfo = jsonChunks?.ParseJsonObject("fileInfo");

                if (null == jsonChunks || null == jsonFileInfo)
                {
                    return new OperationResult<FileItem>(DownloadStatus.ServerResponseError);
                }

                var prefix = jsonChunks.ParseString("prefix");
                var hashFormat = jsonChunks.ParseString("hashFormat");
                var id = jsonFileInfo.ParseString("id");
                var size = jsonFileInfo.ParseLong("size");
                var hash = jsonFileInfo.ParseString("hash");

                var hashAlgorithm = GetHashAlgorithmWith(hashFormat);

                if (string.IsNullOrEmpty(prefix) || string.IsNullOrEmpty(hashFormat) || string.IsNullOrEmpty(id) || string.IsNullOrEmpty(hash) || hashAlgorithm == HashAlgorithm.Unknown)
                {
                    return new OperationResult<FileItem>(DownloadStatus.ServerResponseError);
                }

                // Url joins the prefix without its outer slashes and the id without its leading
                // slash; for example "/cdn/x/" and "/m.zip" give "cdn/x/m.zip". RelPath keeps the
                // raw id.
                return new OperationResult<FileItem>(new FileItem
                {
                    RelPath = id,
                    Hash = hash,
                    HashAlgorithm = hashAlgorithm,
                    Size = size,
                    Url = prefix.TrimStart('/').TrimEnd('/') + "/" + id.TrimStart('/')
                });
            }

            /// <summary>
            /// Matching ignores case but needs the exact spellings: "SHA-256" or "sha-256" give
            /// SHA256, "MD5" gives MD5, and anything else, including "sha256", gives Unknown.
            /// </summary>
            public static HashAlgorithm GetHashAlgorithmWith(string hashAlgorithm)
            {
                switch (hashAlgorithm.ToLower())
                {
                    case "sha-256":
                        return HashAlgorithm.SHA256;
                    case "md5":
                        return HashAlgorithm.MD5;
                    default:
                        return HashAlgorithm.Unknown;
                }
            }

            /// <summary>
            /// Tries three sources in order. First, "totalSize" when it is present and not
            /// negative; the default of -1 marks it as missing, so 0 is accepted. Second,
            /// chunks.originalSize, but only if it is above 0. Third, the sum of sizes in the file
            /// list fetched from filesUrl. If none of these is available, ServerResponseError is
            /// returned.
            /// </summary>
            public static async Task<OperationResult<long>> GetTotalSizeFromUpdateV3(AccountProxy accountProxy, JsonObject jsonObject, CancellationToken cancellationToken)
            {
                var totalSize = jsonObject.ParseLong("totalSize", -1);
                if (totalSize > -1)
                {
                    return new OperationResult<long>(totalSize);
                }

                // This error is logged whenever totalSize is missing, even if a fallback below
                // then succeeds.
                Logger.GetInstance(typeof(Utils)).Error("Missing key: totalSize in UpdateV3", "GetTotalSizeFromUpdateV3");

                var jsonChunks = jsonObject.ParseJsonObject("chunks");

                if (null != jsonChunks)
                {
                    var originalSize = jsonChunks.ParseLong("originalSize");
                    if (originalSize > 0)
                    {
                        return new OperationResult<long>(originalSize);
                    }
                }

                var filesUrl = jsonObject.ParseString("filesUrl");
                if (string.IsNullOrEmpty(filesUrl))
                {
                    return new OperationResult<long>(DownloadStatus.ServerResponseError);
                }

                var opResult = await WebService.GetFileListAsync(accountProxy, filesUrl, cancellationToken).ConfigureAwait(false);
                if (!opResult.Success)
                {
                    return new OperationResult<long>(opResult);
                }

                var opResult2 = GetFileItemsFromFilesUrl(opResult.RetValue);
                if (!opResult2.Success)
                {
                    return new OperationResult<long>(opResult2);
                }

                // The sum covers only the items GetFileItemsFromFilesUrl returned, so path entries
                // skipped for lacking a file object add nothing.
                return new OperationResult<long>(opResult2.RetValue.Sum(fileItem => fileItem.Size));
            }

            /// <summary>
            /// Sets IsDownloaded on each item whose file exists with the expected length, using the
            /// full check in IsFileFullyDownloadedAsync. Items whose file is missing or has another
            /// length keep their previous flag. Returns Cancel if the token fires between files or
            /// a check reports cancel; otherwise returns Success, even when some files failed.
            /// </summary>
            public static async Task<OperationResult> UpdateFileItemsDownloadStatus(List<FileItem> fileItems, string folderPath, IProgress<string> callback, CancellationToken cancellationToken)
            {
                var downloadPerFileHashCheckSleepIntervalMs = DownloadConfig.GetStoreDownloadPerFileHashCheckSleepIntervalMs();
                var lastReportTime = DateTime.UtcNow;

                foreach (var fileItem in fileItems)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return DownloadStatus.Cancel;
                    }

                    // Declared outside the try so the catch can log the path.
                    var filePath = string.Empty;
                    try
                    {
                        filePath = Path.Combine(folderPath, fileItem.RelPath);
                        // An escaping path is logged and skipped, and its flag stays unchanged.
                        if (!IsPathInsideFolder(folderPath, filePath))
                        {
                            Logger.GetInstance(typeof(Utils)).Error($"Invalid file path: {filePath}", "UpdateFileItemsDownloadStatus");
                            continue;
                        }

                        var fileInfo = new FileInfo(filePath);

                        // The length comparison is a cheap filter: only files that pass it are
                        // hashed.
                        if (fileInfo.Exists && fileInfo.Length == fileItem.Size)
                        {
                            // Report message for each 2 sec
                            if ((DateTime.UtcNow - lastReportTime).TotalMilliseconds >= 2000)
                            {
                                // Reporting is throttled, so at most one file name is sent every 2
                                // seconds, and only for files about to be hashed.
                                callback?.Report(Path.GetFileName(filePath));
                                lastReportTime = DateTime.UtcNow;
                            }

                            var checkResult = await IsFileFullyDownloadedAsync(Path.Combine(folderPath, fileItem.RelPath), fileItem.Size, fileItem.Hash, fileItem.HashAlgorithm, cancellationToken).ConfigureAwait(false);

                            fileItem.IsDownloaded = checkResult.Success;
                            if (checkResult.Cancel)
                            {
                                return DownloadStatus.Cancel;
                            }

                            // SpinUntil with a predicate that always returns false blocks this
                            // thread for the full configured interval. This pause follows each
                            // hashed file only.
                            SpinWait.SpinUntil(() => false, downloadPerFileHashCheckSleepIntervalMs);
                            Logger.GetInstance(typeof(Utils)).Info($"Skip already downloaded file: {filePath} Size: {fileItem.Size}", "UpdateFileItemsDownloadStatus");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A per-file exception is logged and the loop moves on, so one unreadable
                        // file does not stop the scan.
                        Logger.GetInstance(typeof(Utils)).Error($"FilePath: {filePath} Exception: {ex}", "UpdateFileItemsDownloadStatus");
                    }
                }

                return DownloadStatus.Success;
            }

            /// <summary>
            /// Deletes every existing file whose item is not IsDownloaded, so it depends on flags
            /// set beforehand, for example by UpdateFileItemsDownloadStatus. An item that was never
            /// checked keeps its old flag, and its file is deleted if that flag is false. Only
            /// successful deletes are counted; on cancel, Cancel is returned and the count is lost.
            /// </summary>
            public static OperationResult<int> RemoveUncompletedFiles(List<FileItem> fileItems, string folderPath, CancellationToken cancellationToken)
            {
                var deleteCount = 0;

                foreach (var fileItem in fileItems)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return DownloadStatus.Cancel;
                    }

                    if (fileItem.IsDownloaded)
                    {
                        continue;
                    }

                    var filePath = Path.Combine(folderPath, fileItem.RelPath);
                    if (!IsPathInsideFolder(folderPath, filePath))
                    {
                        Logger.GetInstance(typeof(Utils)).Error($"Invalid file path: {filePath}", "RemoveUncompletedFiles");
                        continue;
                    }

                    if (!File.Exists(filePath))
                    {
                        continue;
                    }

                    try
                    {
                        File.Delete(filePath);
                        deleteCount++;
                    }
                    catch (Exception ex)
                    {
                        Logger.GetInstance(typeof(Utils)).Error($"Exception: {ex}", "RemoveUncompletedFiles");
                    }
                }

                return new OperationResult<int>(deleteCount);
            }

            /// <summary>
            /// Handles only items whose RelPath ends in ".exe", in any letter case. Returns how
            /// many files had their access rules changed; per-file errors are logged and skipped.
            /// </summary>
            public static OperationResult<int> RemoveExecuteDenyPermission(List<FileItem> fileItems, string folderPath, CancellationToken cancellationToken)
            {
                var removeCount = 0;
                foreach (var fileItem in fileItems)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return DownloadStatus.Cancel;
                    }

                    if (!fileItem.RelPath.ToLower().EndsWith(".exe"))
                    {
                        continue;
                    }

                    var filePath = Path.Combine(folderPath, fileItem.RelPath);
                    if (!IsPathInsideFolder(folderPath, filePath))
                    {
                        Logger.GetInstance(typeof(Utils)).Error($"Invalid file path: {filePath}", "RemoveExecuteDenyPermission");
                        continue;
                    }

                    if (!File.Exists(filePath))
                    {
                        continue;
                    }

                    try
                    {
                        var fileInfo = new FileInfo(filePath);
                        if (RemoveExecuteDenyPermission(fileInfo))
                        {
                            removeCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.GetInstance(typeof(Utils)).Error($"Change permission to {filePath} failed: {ex}", "RemoveExecuteDenyPermission");
                    }
                }

                return new OperationResult<int>(removeCount);
            }

            /// <summary>
            /// Removes each deny rule whose rights are exactly ExecuteFile; a deny rule that
            /// combines ExecuteFile with other rights is kept. The security is written back only
            /// when something was removed, and the return value says whether that happened.
            /// </summary>
            public static bool RemoveExecuteDenyPermission(FileInfo fileInfo)
            {
                var isChanged = false;

                var security = fileInfo.GetAccessControl();

                // The rule set includes both explicit and inherited rules, with identities
                // resolved as NTAccount.
                foreach (FileSystemAccessRule ace in security.GetAccessRules(true, true, typeof(NTAccount)))
                {
                    if (ace.AccessControlType != AccessControlType.Deny)
                    {
                        continue;
                    }

                    if (ace.FileSystemRights != FileSystemRights.ExecuteFile)
                    {
                        continue;
                    }

                    security.RemoveAccessRule(ace);
                    isChanged = true;
                }

                if (isChanged)
                {
                    fileInfo.SetAccessControl(security);
                }

                return isChanged;
            }

            /// <summary>
            /// Resolves both paths, then checks the prefix, ignoring case. For example, folder
            /// "C:\g\app" becomes "C:\g\app\"; "C:\g\app\..\x.exe" resolves to "C:\g\x.exe" and
            /// fails, and the added trailing separator also makes "C:\g\app2\f" fail. An empty
            /// folderPath means the current directory.
            /// </summary>
            private static bool IsPathInsideFolder(string folderPath, string filePath)
            {
                var baseFullPath = Path.GetFullPath(string.IsNullOrEmpty(folderPath) ? "." : folderPath)
                        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var fullPath = Path.GetFullPath(filePath);
                return fullPath.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
