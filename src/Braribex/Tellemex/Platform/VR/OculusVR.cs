/*
 * Lists installed VR applications on Windows and wraps the native VR platform and runtime
 * libraries. Datastore finds library roots in the current user's registry and parses each
 * library's JSON manifests into a static cache. It then joins those manifests with application
 * records decoded from binary blobs, read from a per-process temporary copy of a SQLite database.
 * Platform initializes the native platform library once and starts an endless background task that
 * pops native messages every 15 milliseconds, passing each to the callback registered under its
 * request id. Runtime covers detection, initialization, version and shutdown of the native
 * runtime, picking the 32- or 64-bit export by pointer size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.External.SQLite;
using Microsoft.Win32;

namespace Braribex.Tellemex.Platform.VR
{
    internal static class OculusVR
    {
        // ReSharper disable once MemberCanBePrivate.Global
        // ReSharper disable once ClassCanBeSealed.Global
        public class Datastore
        {
            /// <summary>
            /// Stays null when the constructor returns early on a blank path or when creating the
            /// storage throws; in both cases the constructor only logs.
            /// </summary>
            private readonly OafStorage _oafStorage;

            /// <summary>
            /// A non-empty argument is taken as the full path of the SQLite file itself, not a
            /// folder. Only a null or empty argument builds the default location under the roaming
            /// application-data folder.
            /// </summary>
            public Datastore(string appDataPath = null)
            {
                if (string.IsNullOrEmpty(appDataPath))
                {
                    // GetFolderPath returns an empty string when the folder cannot be resolved,
                    // which the blank checks below catch.
                    appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    if (!string.IsNullOrWhiteSpace(appDataPath))
                    {
                        // Combine is applied only to a non-blank base, so an unresolved folder
                        // stays blank and reaches the error branch instead of becoming a relative
                        // path.
                        appDataPath = Path.Combine(appDataPath, @"Oculus\sessions\_oaf\data.sqlite");
                    }

                    if (string.IsNullOrWhiteSpace(appDataPath))
                    {
                        // Logging and returning leaves _oafStorage null, so no storage exists for
                        // this instance.
                        Logger.GetInstance(typeof(OculusVR))
                            .Error($"Can not detect datastore path: {appDataPath}", ".ctor");
                        return;
                    }
                }

                try
                {
                    // OafStorage neither opens nor copies the file here; it only remembers the
                    // file when it exists, so a missing file yields a storage whose getters return
                    // null.
                    _oafStorage = new OafStorage(new FileInfo(appDataPath));
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(OculusVR))
                        .Error($"Can not find datastore path: {e.Message}", ".ctor");
                }
            }

            /// <summary>
            /// Returns a tri-state value: true or false when the setting record holds a parsable
            /// value, otherwise null. Each call goes through GetSettingRecord, which may copy and
            /// re-read the database if it changed on disk since the last read.
            /// </summary>
            public bool? IsUnknownAppAllowed()
            {
                bool? result = null;

                // Null when the storage has no file, the last read failed before any success, or
                // the database holds no setting row.
                var settingRecord = _oafStorage.GetSettingRecord();
                // The one-argument GetValue searches every nesting depth and converts with
                // ToString, so a boolean property stored as true arrives as "True", which TryParse
                // accepts case-insensitively; text such as "yes" fails and the result stays null.
                if (settingRecord != null &&
                    bool.TryParse(settingRecord.GetValue("last_user_allowed_unknown_apps"), out var allowed))
                {
                    result = allowed;
                }

                return result;
            }

            /// <summary>
            /// Builds one entry per cached manifest whose install folder and launch file exist on
            /// disk at this moment. Manifests failing a check are logged or silently skipped, never
            /// returned with default values. Manifests are refreshed first and app records fetched
            /// once, so every entry's name and image come from the same database snapshot.
            /// </summary>
            public List<ApplicationInfo> GetApplicationList()
            {
                var result = new List<ApplicationInfo>();
                // Library roots come from the registry scan on Windows; GetManifestList updates
                // the static manifest cache from them and returns a copy of the whole cache.
                var manifests = GetManifestList(GetLibraryRootPaths());
                // May be null when the storage has no source file or no read has succeeded yet;
                // the null-conditional lookup below then leaves record null for every manifest.
                var appRecords = _oafStorage.GetAppRecords();

                foreach (var manifest in manifests)
                {
                    if (manifest == null)
                    {
                        continue;
                    }

                    var canonicalName = manifest.CanonicalName;
                    // CanonicalName stays null when the manifest JSON lacks that key, and the
                    // install folder cannot be derived without it.
                    if (string.IsNullOrWhiteSpace(canonicalName))
                    {
                        Logger.GetInstance(typeof(OculusVR))
                            .Error("Can not find canonicalName", "GetApplicationList");
                        continue;
                    }

                    // DirectoryName is null only for a path at a drive root, which would make the
                    // Combine below fail.
                    var rootPath = manifest.ManifestPath.DirectoryName;
                    if (rootPath == null)
                    {
                        continue;
                    }

                    // The install folder is a Software folder next to the Manifests folder: a
                    // manifest in L\Manifests with canonical name foo maps to
                    // L\Manifests\..\Software\foo, which resolves to L\Software\foo when checked.
                    rootPath = Path.Combine(rootPath, "..", "Software", canonicalName);
                    if (!Directory.Exists(rootPath))
                    {
                        Logger.GetInstance(typeof(OculusVR))
                            .Error($"Can not find rootPath: {rootPath}", "GetApplicationList");
                        continue;
                    }

                    // A missing launchFile value is combined as an empty string, so the path
                    // becomes the install folder itself; FileInfo.Exists is false for a directory,
                    // so such a manifest is skipped with a log entry.
                    var launchFile = new FileInfo(Path.Combine(rootPath, manifest.LaunchFile ?? string.Empty));
                    if (!launchFile.Exists)
                    {
                        Logger.GetInstance(typeof(OculusVR))
                            .Error($"Can not find launchPath: {launchFile.FullName}", "GetApplicationList");
                        continue;
                    }

                    // Application records are matched when their hashkey column equals the
                    // manifest's appId; the first match wins, and no match leaves record null.
                    var record = appRecords?.FirstOrDefault(item => item.HashKey == manifest.ApplicationId);

                    // Manifest fields missing from the JSON arrive as null or 0 and replace the
                    // ApplicationInfo defaults; with no matching record the display name becomes
                    // an empty string rather than Unknown, and the image is null.
                    result.Add(
                        new ApplicationInfo
                        {
                            Id = manifest.ApplicationId,
                            DisplayName = GetDisplayName(record),
                            LaunchFile = launchFile,
                            LaunchParameter = manifest.LaunchParameters,
                            SmallLandscapeImage = GetSmallLandscapeImageUri(record),
                            Version = manifest.Version,
                            VersionCode = manifest.VersionCode
                        });
                }

                return result;
            }

            // ReSharper disable once ClassNeverInstantiated.Local
            // ReSharper disable once ClassCanBeSealed.Local
            // ReSharper disable once MemberCanBePrivate.Local
            // ReSharper disable once UnusedAutoPropertyAccessor.Local
            public class ApplicationInfo
            {
                /// <summary>
                /// GetApplicationList assigns every property, so these defaults apply only to
                /// instances created elsewhere: Id, DisplayName and Version read Unknown and
                /// LaunchParameter is empty.
                /// </summary>
                public string Id { get; set; } = "Unknown";

                public string DisplayName { get; set; } = "Unknown";

                public string Version { get; set; } = "Unknown";

                public int VersionCode { get; set; }

                public string LaunchParameter { get; set; } = string.Empty;

                /// <summary>
                /// When produced by GetApplicationList this names a file that existed at listing
                /// time, since entries with a missing launch file are skipped.
                /// </summary>
                public FileInfo LaunchFile { get; set; }

                /// <summary>
                /// Null when no application record matched, the record had no small_landscape_image
                /// uri, or the uri text failed Uri parsing.
                /// </summary>
                public Uri SmallLandscapeImage { get; set; }
            }

            // ReSharper disable once ClassNeverInstantiated.Local
            // ReSharper disable once MemberCanBePrivate.Local
            // ReSharper disable once UnusedAutoPropertyAccessor.Local
            public class Database
            {
                /// <summary>
                /// Null when the constructor got a null or missing file, which makes Execute return
                /// an empty list without touching SQLite.
                /// </summary>
                private FileInfo FilePath { get; }

                public Database(FileInfo filePath)
                {
                    // Existence is checked once, at construction; later deletion of the file is
                    // not noticed here.
                    if (filePath == null || !filePath.Exists)
                    {
                        return;
                    }

                    FilePath = filePath;
                }

                // ReSharper disable once UnusedMember.Local
                public List<Dictionary<string, object>> Execute(string query)
                {
                    // Opens a new connection for each call and copies every row into a list of
                    // column-name-to-value maps before returning, so callers hold no open reader.
                    // A row with repeated column names keeps the last value for that name.
                    var result = new List<Dictionary<string, object>>();
                    if (FilePath == null)
                    {
                        return result;
                    }

                    using (var connection = new SQLiteConnection($"Data Source={FilePath.FullName}"))
                    {
                        connection.Open();
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandText = query;
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    var info = new Dictionary<string, object>();
                                    for (var i = 0; i < reader.FieldCount; i++)
                                    {
                                        // The provider's boxed value is stored as is; OafRecord
                                        // later casts the value column of these maps straight to
                                        // byte[].
                                        info[reader.GetName(i)] = reader.GetValue(i);
                                    }

                                    result.Add(info);
                                }
                            }
                        }

                        connection.Close();
                    }

                    return result;
                }
            }

            // ReSharper disable once ClassNeverInstantiated.Local
            // ReSharper disable once UnusedAutoPropertyAccessor.Local
            // ReSharper disable once MemberCanBePrivate.Local
            public class Manifest
            {
                /// <summary>
                /// Write time seen at the last parse; Refresh re-parses only when the file's
                /// current write time differs from it, so a rewrite that keeps the same timestamp
                /// keeps the old values.
                /// </summary>
                private DateTime _lastWriteTimeUtc = DateTime.MinValue;

                /// <summary>
                /// Kept even when null or missing; GetManifestList finds cached entries by this
                /// path's FullName.
                /// </summary>
                public FileInfo ManifestPath { get; }

                // ReSharper disable once MemberCanBePrivate.Global
                // ReSharper disable once UnusedAutoPropertyAccessor.Global
                public string ApplicationId { get; private set; }

                // ReSharper disable once MemberCanBePrivate.Global
                // ReSharper disable once UnusedAutoPropertyAccessor.Global
                public string CanonicalName { get; private set; }

                // ReSharper disable once UnusedMember.Global
                public bool Exists =>
                    ManifestPath != null && ManifestPath.Exists;

                // ReSharper disable once MemberCanBePrivate.Global
                // ReSharper disable once UnusedAutoPropertyAccessor.Global
                public string LaunchFile { get; private set; }

                // ReSharper disable once UnusedAutoPropertyAccessor.Global
                public string LaunchParameters { get; private set; }

                // ReSharper disable once UnusedAutoPropertyAccessor.Global
                public bool ThirdParty { get; private set; }

                // ReSharper disable once MemberCanBePrivate.Global
                // ReSharper disable once UnusedAutoPropertyAccessor.Global
                public string Version { get; private set; }

                // ReSharper disable once UnusedAutoPropertyAccessor.Global
                public int VersionCode { get; private set; }

                /// <summary>
                /// A null or missing path leaves every parsed property at its default and Exists
                /// false, so GetManifestList drops the entry at its next RemoveAll. Exceptions from
                /// reading the file propagate out of the constructor to the caller.
                /// </summary>
                public Manifest(FileInfo manifestPath)
                {
                    ManifestPath = manifestPath;
                    if (ManifestPath == null || !ManifestPath.Exists)
                    {
                        return;
                    }

                    // Recorded before parsing so that Refresh compares against the same file
                    // version that was read.
                    _lastWriteTimeUtc = ManifestPath.LastWriteTimeUtc;
                    ParseFile();
                }

                /// <summary>
                /// Reads the seven keys one by one: a present key overwrites its property, a
                /// missing one is logged and leaves the property as it was. On a re-parse, a
                /// removed key therefore keeps its previous value, while on the first parse it
                /// stays null, 0 or false. How mismatched JSON types behave is decided by the JSON
                /// wrapper's ParseString, ParseInt and ParseBool.
                /// </summary>
                private void ParseFile()
                {
                    var jsonString = File.ReadAllText(ManifestPath.FullName);

                    var jsonObject = JsonFactory.GetInstance().GetJsonObject(jsonString);
                    if (jsonObject.HasKey("appId"))
                    {
                        ApplicationId = jsonObject.ParseString("appId");
                    }
                    else
                    {
                        Logger.GetInstance(typeof(OculusVR)).Error(
                            string.Format("Can not find appId in manifest: {0}", ManifestPath.FullName),
                            "ParseFile");
                    }

                    if (jsonObject.HasKey("canonicalName"))
                    {
                        CanonicalName = jsonObject.ParseString("canonicalName");
                    }
                    else
                    {
                        Logger.GetInstance(typeof(OculusVR)).Error(
                            string.Format("Can not find canonicalName in manifest: {0}", ManifestPath.FullName),
                            "ParseFile");
                    }

                    if (jsonObject.HasKey("launchFile"))
                    {
                        LaunchFile = jsonObject.ParseString("launchFile");
                    }
                    else
                    {
                        Logger.GetInstance(typeof(OculusVR)).Error(
                            string.Format("Can not find launchFile in manifest: {0}", ManifestPath.FullName),
                            "ParseFile");
                    }

                    if (jsonObject.HasKey("launchParameters"))
                    {
                        LaunchParameters = jsonObject.ParseString("launchParameters");
                    }
                    else
                    {
                        Logger.GetInstance(typeof(OculusVR)).Error(
                            string.Format("Can not find launchParameters in manifest: {0}", ManifestPath.FullName),
                            "ParseFile");
                    }

                    if (jsonObject.HasKey("version"))
                    {
                        Version = jsonObject.ParseString("version");
                    }
                    else
                    {
                        Logger.GetInstance(typeof(OculusVR)).Error(
                            string.Format("Can not find version in manifest: {0}", ManifestPath.FullName), "ParseFile");
                    }

                    if (jsonObject.HasKey("versionCode"))
                    {
                        // Read as an integer and passed unchanged into
                        // ApplicationInfo.VersionCode.
                        VersionCode = jsonObject.ParseInt("versionCode");
                    }
                    else
                    {
                        Logger.GetInstance(typeof(OculusVR)).Error(
                            string.Format("Can not find versionCode in manifest: {0}", ManifestPath.FullName),
                            "ParseFile");
                    }

                    if (jsonObject.HasKey("thirdParty"))
                    {
                        ThirdParty = jsonObject.ParseBool("thirdParty");
                    }
                    else
                    {
                        Logger.GetInstance(typeof(OculusVR)).Error(
                            string.Format("Can not find thirdParty in manifest: {0}", ManifestPath.FullName),
                            "ParseFile");
                    }
                }

                /// <summary>
                /// FileInfo caches Exists and LastWriteTimeUtc, so ManifestPath.Refresh must run
                /// first or neither check would see changes on disk. A file that has disappeared is
                /// not parsed, and its now false Exists lets GetManifestList remove the entry.
                /// </summary>
                public void Refresh()
                {
                    ManifestPath.Refresh();
                    if (!ManifestPath.Exists || _lastWriteTimeUtc == ManifestPath.LastWriteTimeUtc)
                    {
                        return;
                    }

                    _lastWriteTimeUtc = ManifestPath.LastWriteTimeUtc;
                    ParseFile();
                }

                /// <summary>
                /// Serializes the manifest's public properties through the project's JSON wrapper
                /// to give a readable text form.
                /// </summary>
                public override string ToString()
                {
                    return JsonFactory.GetInstance().SerializeObject(this);
                }
            }

            /// <summary>
            /// The only blob header version ParseBlob decodes; any other value leaves the record's
            /// Property null, so all lookups on that record return null or false.
            /// </summary>
            private const int DatabaseVersion = 4;

            // ReSharper disable once ClassNeverInstantiated.Local
            internal class OafDataRecord
            {
                /// <summary>
                /// Property name read from the blob; null for items inside S and v arrays. Type
                /// holds the one-character code the entry was read with, Name holds the field name
                /// of r entries and v items, and Value is a string, int, long, double, bool, nested
                /// List&lt;OafDataRecord&gt; or null.
                /// </summary>
                public string Key { get; set; }

                // ReSharper disable once UnusedAutoPropertyAccessor.Local
                public string Type { get; set; }

                // ReSharper disable once UnusedAutoPropertyAccessor.Local
                public string Name { get; set; }

                // ReSharper disable once UnusedAutoPropertyAccessor.Local
                public object Value { get; set; }
            }

            // ReSharper disable once ClassNeverInstantiated.Local
            // ReSharper disable once MemberCanBePrivate.Local
            public class OafRecord
            {
                /// <summary>
                /// The value column's bytes, decoded once by ParseBlob in the constructor.
                /// </summary>
                private readonly byte[] _rawData;

                // ReSharper disable once UnusedAutoPropertyAccessor.Local
                public string HashKey { get; }

                /// <summary>
                /// Copied from the typename column; OafStorage splits records into application and
                /// setting records by it, and ParseBlob compares it with the type name embedded in
                /// the blob.
                /// </summary>
                public string TypeName { get; }

                // ReSharper disable once AutoPropertyCanBeMadeGetOnly.Local
                private List<OafDataRecord> Property { get; set; }

                // ReSharper disable once UnusedMember.Local
                // ReSharper disable once AutoPropertyCanBeMadeGetOnly.Local
                private string[] Value { get; set; }

                /// <summary>
                /// Expects the row to contain hashkey, typename and value columns, with value
                /// holding a byte array. A missing column throws KeyNotFoundException and a
                /// non-blob value throws InvalidCastException; both surface inside the try block of
                /// OafStorage.ParseRecords, where they are logged.
                /// </summary>
                public OafRecord(IDictionary<string, object> data)
                {
                    HashKey = data["hashkey"].ToString();
                    TypeName = data["typename"].ToString();
                    _rawData = (byte[])data["value"];

                    // Parsing is eager, so every later lookup reads the in-memory Property tree
                    // and never the raw bytes.
                    ParseBlob();
                }

                /// <summary>
                /// Consumes exactly two bytes that follow a key and accepts them only when both
                /// equal 1. A caller that gets false stops reading that entry but still stores its
                /// key with a null value, and the stream is left just after those two bytes.
                /// </summary>
                private static bool CheckFormat(BinaryReader reader)
                {
                    if (reader == null)
                    {
                        return false;
                    }

                    var buffer = reader.ReadBytes(2);

                    if (buffer[0] != 1)
                    {
                        return false;
                    }

                    if (buffer[1] != 1)
                    {
                        return false;
                    }

                    return true;
                }

                // ReSharper disable once UnusedMember.Local
                private string DumpProperty()
                {
                    // Round-trips Property through JSON to get indented text of the whole parsed
                    // tree.
                    var jsonString = JsonFactory.GetInstance().SerializeObject(Property);
                    return JsonFactory.GetInstance().GetJsonObject(jsonString).ToPrettyString();
                }

                // ReSharper disable once MemberCanBePrivate.Local
                // ReSharper disable once UnusedMember.Local
                public string[] GetArray(string startKey, string valueKey, string endKey)
                {
                    // Collects the text of every item named valueKey that sits directly in the
                    // list of the first edges entry found below startKey. Example: a startKey
                    // entry whose nested list contains edges with items named node, x, node yields
                    // the two node values in blob order. An absent startKey or a startKey without
                    // a nested list yields an empty array.
                    var result = new List<string>();
                    var record = GetValue(Property, startKey);
                    if (record == null)
                    {
                        return result.ToArray();
                    }

                    if (!(record.Value is List<OafDataRecord>))
                    {
                        return result.ToArray();
                    }

                    // GetValue searches recursively, so edges may sit at any depth below startKey;
                    // the first one found depth-first is used.
                    record = GetValue((List<OafDataRecord>)record.Value, "edges");
                    if (record.Value == null)
                    {
                        return result.ToArray();
                    }

                    foreach (var currentRecord in (List<OafDataRecord>)record.Value)
                    {
                        // Items are selected by Name, which ParseProperties sets on v-array items
                        // and r entries; null items and items without a value are skipped.
                        if (currentRecord == null || currentRecord.Name != valueKey || currentRecord.Value == null)
                        {
                            continue;
                        }

                        result.Add(currentRecord.Value.ToString());
                    }

                    return result.ToArray();
                }

                /// <summary>
                /// Depth-first search in blob order: each item's own key is tested before its
                /// nested list is searched, and that nested list is searched before later siblings.
                /// Example: for the list [a: [b: 1], b: 2] a search for b returns the nested b with
                /// value 1, because a's children are searched before the later sibling. Returns
                /// null when nothing matches.
                /// </summary>
                private static OafDataRecord GetValue
                    (List<OafDataRecord> data, string key)
                {
                    if (data == null)
                    {
                        return null;
                    }

                    foreach (var item in data)
                    {
                        if (item == null)
                        {
                            continue;
                        }

                        if (item.Key == key)
                        {
                            return item;
                        }

                        if (!(item.Value is List<OafDataRecord>))
                        {
                            continue;
                        }

                        var record = GetValue((List<OafDataRecord>)item.Value, key);
                        if (record != null)
                        {
                            return record;
                        }
                    }

                    return null;
                }

                // ReSharper disable once MemberCanBePrivate.Local
                // ReSharper disable once UnusedMember.Local
                public string GetValue(string key)
                {
                    // Single-key lookup across all depths with ToString applied to the value, so
                    // an int 5 reads as "5", a bool reads as "True" or "False", and a nested list
                    // reads as its type name.
                    return GetValue(Property, key)?.Value?.ToString();
                }

                // ReSharper disable once UnusedMember.Local
                public string GetValue(params string[] keys)
                {
                    // Walks a key path: each key is searched, at any depth, only inside the list
                    // that the previous key's value held. The value is returned only when the walk
                    // ends on a record whose key equals the last key. Example:
                    // ("small_landscape_image", "uri") finds the image record, descends into its
                    // list and returns the uri text; if a middle value is not a list, the walk
                    // stops there and returns null.
                    string result = null;

                    var data = Property;
                    OafDataRecord record = null;
                    foreach (var key in keys)
                    {
                        record = GetValue(data, key);
                        if (record == null)
                        {
                            break;
                        }

                        // A non-list value ends the walk, because the next key has no list to
                        // search.
                        if (!(record.Value is List<OafDataRecord>))
                        {
                            break;
                        }

                        data = (List<OafDataRecord>)record.Value;
                    }

                    // Comparing with the last key tells a completed walk apart from one that
                    // stopped early on a middle key or found nothing.
                    if (record?.Key == keys.Last())
                    {
                        result = record?.Value?.ToString();
                    }

                    return result;
                }

                /// <summary>
                /// False for a null list; otherwise true when the recursive search finds the key at
                /// any depth, even if its value is null.
                /// </summary>
                private static bool HasKey(List<OafDataRecord> data, string key)
                {
                    if (data == null)
                    {
                        return false;
                    }

                    return GetValue(data, key) != null;
                }

                // ReSharper disable once MemberCanBePrivate.Local
                // ReSharper disable once UnusedMember.Local
                public bool HasKey(string key)
                {
                    return HasKey(Property, key);
                }

                // ReSharper disable once UnusedMember.Local
                public bool HasKey(params string[] keys)
                {
                    // Same path walk as GetValue(params string[]), but it reports only whether the
                    // walk reached a record keyed by the last key. A key stored with a null value,
                    // such as one whose format check failed, still counts as present.
                    var result = false;

                    var data = Property;
                    OafDataRecord record = null;
                    foreach (var key in keys)
                    {
                        record = GetValue(data, key);
                        if (record == null)
                        {
                            break;
                        }

                        if (!(record.Value is List<OafDataRecord>))
                        {
                            break;
                        }

                        data = (List<OafDataRecord>)record.Value;
                    }

                    if (record?.Key == keys.Last())
                    {
                        result = true;
                    }

                    return result;
                }

                /// <summary>
                /// Blob layout: a 32-bit version, then a 32-bit length followed by that many UTF-8
                /// bytes of type name, then the property stream read by ParseProperties.
                /// BinaryReader reads these integers little-endian. A version mismatch returns
                /// before Property is set; a type-name mismatch is only logged, and parsing
                /// continues.
                /// </summary>
                private void ParseBlob()
                {
                    // The MemoryStream wraps _rawData without copying and is not writable;
                    // disposing the reader also closes the stream.
                    using (var reader = new BinaryReader(new MemoryStream(_rawData, false)))
                    {
                        var version = reader.ReadInt32();

                        if (version != DatabaseVersion)
                        {
                            reader.Close();
                            return;
                        }

                        var typeLength = reader.ReadInt32();

                        var typeName = Encoding.UTF8.GetString(reader.ReadBytes(typeLength));
                        if (!typeName.Equals(TypeName))
                        {
                            Logger.GetInstance(typeof(OculusVR)).Error(
                                $"Can not verify typeName: \"{typeName}\" correctly.", "ParseBlob");
                        }

                        // Property ends null when the stream holds no entries, because
                        // ParseProperties returns null for an empty level.
                        Property = ParseProperties(reader);

                        reader.Close();
                    }
                }

                /// <summary>
                /// Reads entries until a terminator. Each entry starts with one byte, taken as a
                /// UTF-8 character code that selects the layout. End of stream (ReadBytes returns
                /// no bytes, which decodes to ""), a zero byte or an unknown code ends the level
                /// without adding a record. Nested r and v values call this method recursively, so
                /// a nested level ends at its own zero byte and the outer loop resumes after it.
                /// </summary>
                private static List<OafDataRecord> ParseProperties(BinaryReader reader)
                {
                    if (reader == null)
                    {
                        return null;
                    }

                    var result = new List<OafDataRecord>();

                    var hasNext = true;
                    do
                    {
                        // Reset for every entry, so a value, key or field name never leaks into
                        // the record of the next entry.
                        object value = null;
                        string key = null;
                        string fieldName = null;

                        // A single byte decoded as UTF-8 gives that ASCII letter for codes below
                        // 0x80, while a higher byte decodes to a replacement character and falls
                        // into default.
                        var code = Encoding.UTF8.GetString(reader.ReadBytes(1));

                        switch (code)
                        {
                            case "":
                            case "\0":
                                hasNext = false;
                                break;
                            // String array: int32 key length, key bytes, the two format bytes, an
                            // int64 count, then count items of int64 length plus UTF-8 text. Items
                            // carry neither Key nor Name. Example: key tags with count 2 and items
                            // a and b gives Value [a, b].
                            case "S":
                            {
                                var keyLength = reader.ReadInt32();

                                key = Encoding.UTF8.GetString(reader.ReadBytes(keyLength));

                                if (!CheckFormat(reader))
                                {
                                    break;
                                }

                                var array = new List<OafDataRecord>();

                                var count = reader.ReadInt64();

                                for (var i = 0; i < count; i++)
                                {
                                    // Lengths are stored as 64 bits but cast to int for ReadBytes,
                                    // which returns fewer bytes when the stream ends early.
                                    var valueLength = (int)reader.ReadInt64();

                                    value = Encoding.UTF8.GetString(reader.ReadBytes(valueLength));

                                    array.Add(
                                        new OafDataRecord
                                        {
                                            Value = value
                                        });
                                }

                                // Only a non-empty array replaces value, so an S entry with count
                                // 0 is stored with a null Value.
                                if (array.Count > 0)
                                {
                                    value = array;
                                }
                                break;
                            }
                            // Single string: int32 key length, key, the two format bytes, an int64
                            // text length and UTF-8 text. Example: length 2 with bytes h and i
                            // gives Value "hi".
                            case "s":
                            {
                                var keyLength = reader.ReadInt32();

                                key = Encoding.UTF8.GetString(reader.ReadBytes(keyLength));

                                if (!CheckFormat(reader))
                                {
                                    break;
                                }

                                var valueLength = (int)reader.ReadInt64();

                                value = Encoding.UTF8.GetString(reader.ReadBytes(valueLength));
                                break;
                            }
                            case "i":
                            {
                                var keyLength = reader.ReadInt32();

                                key = Encoding.UTF8.GetString(reader.ReadBytes(keyLength));

                                if (!CheckFormat(reader))
                                {
                                    break;
                                }

                                // Stored as a boxed int, so ToString gives its decimal form.
                                value = reader.ReadInt32();
                                break;
                            }
                            case "d":
                            {
                                var keyLength = reader.ReadInt32();

                                key = Encoding.UTF8.GetString(reader.ReadBytes(keyLength));

                                if (!CheckFormat(reader))
                                {
                                    break;
                                }

                                // Eight bytes read as an IEEE double.
                                value = reader.ReadDouble();
                                break;
                            }
                            case "b":
                            {
                                var keyLength = reader.ReadInt32();

                                key = Encoding.UTF8.GetString(reader.ReadBytes(keyLength));

                                if (!CheckFormat(reader))
                                {
                                    break;
                                }

                                // ReadBoolean consumes one byte and yields true for any non-zero
                                // value.
                                value = reader.ReadBoolean();
                                break;
                            }
                            case "c":
                            {
                                var keyLength = reader.ReadInt32();

                                key = Encoding.UTF8.GetString(reader.ReadBytes(keyLength));

                                if (!CheckFormat(reader))
                                {
                                    break;
                                }

                                // Stored as a boxed long.
                                value = reader.ReadInt64();
                                break;
                            }
                            // r entry: key, one byte skipped without the two-byte format check,
                            // int32 field-name length, field name, then a type byte. Type 0 reads
                            // a nested property level and type 1 a length-prefixed string; any
                            // other type byte leaves Value null and reads nothing more for this
                            // entry.
                            case "r":
                            {
                                var keyLength = reader.ReadInt32();

                                key = Encoding.UTF8.GetString(reader.ReadBytes(keyLength));

                                reader.ReadByte();

                                var fieldNameLength = reader.ReadInt32();

                                // A zero or negative field-name length ends the entry right after
                                // that length, keeping the key with a null Name and Value; the
                                // next byte is then read as the next entry's code.
                                if (fieldNameLength <= 0)
                                {
                                    break;
                                }

                                fieldName = Encoding.UTF8.GetString(reader.ReadBytes(fieldNameLength));

                                var valueType = reader.ReadByte();

                                switch (valueType)
                                {
                                    case 0:
                                        // The recursion consumes the nested entries up to and
                                        // including their zero-byte terminator; an empty nested
                                        // level comes back as null.
                                        value = ParseProperties(reader);
                                        break;
                                    case 1:
                                    {
                                        var valueLength = (int)reader.ReadInt64();

                                        value = Encoding.UTF8.GetString(reader.ReadBytes(valueLength));
                                        break;
                                    }
                                }

                                break;
                            }
                            // v entry: key, the two format bytes, an int64 count, then for each
                            // item an int32 field-name length, the name and a type byte that works
                            // as in r entries. Each item becomes a record with Name and Value but
                            // no Key, and the items are collected into this entry's Value.
                            case "v":
                            {
                                var keyLength = reader.ReadInt32();

                                key = Encoding.UTF8.GetString(reader.ReadBytes(keyLength));

                                if (!CheckFormat(reader))
                                {
                                    break;
                                }

                                var array = new List<OafDataRecord>();

                                var count = reader.ReadInt64();

                                for (var i = 0; i < count; i++)
                                {
                                    var fieldNameLength = reader.ReadInt32();

                                    fieldName = Encoding.UTF8.GetString(reader.ReadBytes(fieldNameLength));

                                    var valueType = reader.ReadByte();

                                    switch (valueType)
                                    {
                                        case 0:
                                            value = ParseProperties(reader);
                                            break;
                                        case 1:
                                        {
                                            var valueLength = (int)reader.ReadInt64();

                                            value = Encoding.UTF8.GetString(reader.ReadBytes(valueLength));
                                            break;
                                        }
                                    }

                                    array.Add(
                                        new OafDataRecord
                                        {
                                            Name = fieldName,
                                            Value = value
                                        });
                                }

                                // Cleared so that the outer v record gets no Name; only its items
                                // carry field names.
                                fieldName = null;

                                // A v entry with count 0 keeps a null Value.
                                if (array.Count > 0)
                                {
                                    value = array;
                                }

                                break;
                            }
                            // An unknown code stops this level, and nothing after it at this level
                            // is read; at the top level that ends the whole parse.
                            default:
                                hasNext = false;
                                break;
                        }

                        // Records are added even when a format check failed, with the key set and
                        // a null value; only terminators and unknown codes skip the add.
                        if (hasNext)
                        {
                            result.Add(
                                new OafDataRecord
                                {
                                    Key = key,
                                    Type = code,
                                    Name = fieldName,
                                    Value = value
                                });
                        }
                    } while (hasNext);

                    // Returning null for an empty level makes empty nested lists and blobs without
                    // properties look the same as absent ones to the lookup methods.
                    if (result.Count <= 0)
                    {
                        return null;
                    }

                    return result;
                }
            }

            // ReSharper disable once ClassNeverInstantiated.Local
            // ReSharper disable once MemberCanBePrivate.Local
            public class OafStorage
            {
                /// <summary>
                /// Null when the constructor got a null or missing file; ParseRecords then does
                /// nothing, and both getters keep returning null.
                /// </summary>
                private readonly FileInfo _source;
                
                /// <summary>
                /// Replaced as a whole on each successful re-read; a later read that throws leaves
                /// the records from the previous successful read.
                /// </summary>
                private List<OafRecord> _appRecords;
                /// <summary>
                /// First LocalMachine record from the last successful read, or null when that read
                /// found none.
                /// </summary>
                private OafRecord _settingRecord;

                /// <summary>
                /// True until the first read attempt, forcing that attempt to copy the database
                /// even if an identical temp copy is already present.
                /// </summary>
                private bool _lazyInit = true;

                public OafStorage(FileInfo source)
                {
                    if (source == null || !source.Exists)
                    {
                        return;
                    }

                    _source = source;
                }

                /// <summary>
                /// Both getters call ParseRecords first, so each call may copy and re-read the
                /// database if the source changed since the last copy.
                /// </summary>
                public List<OafRecord> GetAppRecords()
                {
                    ParseRecords();
                    return _appRecords;
                }

                public OafRecord GetSettingRecord()
                {
                    ParseRecords();
                    return _settingRecord;
                }

                /// <summary>
                /// Falls back to 0 when the id cannot be read, so the temp copy is then named
                /// _oaf-0.bak.
                /// </summary>
                private static int GetCurrentProcessId()
                {
                    var result = 0;

                    try
                    {
                        result = Process.GetCurrentProcess().Id;
                    }
                    catch (Exception e)
                    {
                        Logger
                            .GetInstance(typeof(OculusVR))
                            .Error("Can not find current process id", e, "GetCurrentProcessId");
                    }

                    return result;
                }

                /// <summary>
                /// True only when both files exist with equal last-write time and equal length. The
                /// non-zero codes just record which check failed, and every one of them means the
                /// files differ. Example: a source written after the copy gives 1, so the result is
                /// false and ParseRecords copies again. An exception while reading metadata also
                /// counts as different.
                /// </summary>
                private static bool IsSameFile(FileInfo source, FileInfo target)
                {
                    if (source == null || target == null)
                    {
                        return false;
                    }

                    var result = 0;

                    try
                    {
                        if (!source.Exists)
                        {
                            result = 2;
                        }
                        else if (!target.Exists)
                        {
                            result = -2;
                        }
                        else if (source.LastWriteTimeUtc > target.LastWriteTimeUtc)
                        {
                            result = 1;
                        }
                        else if (source.LastWriteTimeUtc < target.LastWriteTimeUtc)
                        {
                            result = -1;
                        }
                        else if (source.Length != target.Length)
                        {
                            result = 3;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger
                            .GetInstance(typeof(OculusVR))
                            .Error("Can not compare file metadata", e, "IsSameFile");
                        result = -3;
                    }

                    // Only 0, which needs all checks passed with no exception, means the same
                    // file.
                    return result == 0;
                }

                /// <summary>
                /// The temp copy is per process, named from the process id, overwritten on each
                /// re-read, and only the copy is queried, never the source file.
                /// </summary>
                private void ParseRecords()
                {
                    // Refresh is needed because Exists, LastWriteTimeUtc and Length are snapshots;
                    // without it a changed database would still compare as equal to the copy.
                    _source?.Refresh();
                    if (_source == null || !_source.Exists)
                    {
                        return;
                    }

                    // Example: process id 4242 gives the copy _oaf-4242.bak inside the expanded
                    // temp folder.
                    var target = new FileInfo(Path.Combine(TempPath, string.Format(@"_oaf-{0}.bak", GetCurrentProcessId())));

                    // After the first attempt, a source with the same write time and length as the
                    // copy skips both the copy and the query and keeps the records parsed earlier.
                    if (!_lazyInit && IsSameFile(_source, target))
                    {
                        return;
                    }

                    // Cleared before the copy, so that after a failed first attempt later calls
                    // use the comparison instead of always copying.
                    _lazyInit = false;

                    try
                    {
                        // Overwrites any existing copy; the returned FileInfo describes the new
                        // file, and that is what Database opens.
                        target = _source.CopyTo(target.FullName, true);

                        // Only rows of the two type names are fetched. Select is deferred, so each
                        // of the two queries below enumerates the rows again and builds its own
                        // OafRecord objects. A row that cannot be parsed throws during that
                        // enumeration, inside this try block.
                        var records = new Database(target)
                            .Execute("select * from Objects where typename in ('Application', 'LocalMachine')")
                            .Select(item => new OafRecord(item));

                        // ReSharper disable once PossibleNullReferenceException
                        _appRecords = records.Where(item => item.TypeName == "Application").ToList();
                        // FirstOrDefault leaves the setting record null when no LocalMachine row
                        // exists.
                        _settingRecord = records.Where(item => item.TypeName == "LocalMachine").FirstOrDefault();
                    }
                    catch (Exception e)
                    {
                        // On failure both the message and the stack trace are logged, and the
                        // fields keep their values from the last successful read.
                        Logger
                            .GetInstance(typeof(OculusVR))
                            .Error($"Can not parse records from database: {e.Message}", "ParseRecords");
                        Logger
                            .GetInstance(typeof(OculusVR))
                            .Error($"Can not parse records from database: {e.StackTrace}", "ParseRecords");
                    }
                }

                /// <summary>
                /// Expanded once at type initialization; when the variable is not set,
                /// ExpandEnvironmentVariables leaves the text %temp% unchanged.
                /// </summary>
                private static readonly string TempPath = Environment.ExpandEnvironmentVariables(@"%temp%");
            }

            // ReSharper disable once InconsistentNaming
            internal class Windows
            {
                /// <summary>
                /// Scans each subkey under the current user's library registry key and caches one
                /// root directory per subkey name in LibraryLocations, then returns a copy. A
                /// subkey is only examined until it gains an entry: once cached, its registry
                /// values are never read again in this process. When the key itself is missing, the
                /// entries cached by earlier calls are returned.
                /// </summary>
                internal static Dictionary<string, string> GetLibraryRootPathsInPlatform()
                {
                    using (var root = Registry.CurrentUser.OpenSubKey(
                        @"SOFTWARE\Oculus VR, LLC\Oculus\Libraries\", false))
                    {
                        if (root == null)
                        {
                            // Returning a copy keeps earlier results available even when the
                            // registry key cannot be opened.
                            return new Dictionary<string, string>(LibraryLocations);
                        }

                        foreach (var guid in root.GetSubKeyNames())
                        {
                            // Cached ids are skipped, so each call resolves only the subkeys that
                            // did not resolve before.
                            if (LibraryLocations.ContainsKey(guid))
                            {
                                continue;
                            }

                            using (var key = root.OpenSubKey(guid))
                            {
                                // OpenSubKey returns null when the subkey vanished or cannot be
                                // opened; such a subkey is just skipped.
                                if (key == null)
                                {
                                    continue;
                                }

                                foreach (var valueName in key.GetValueNames())
                                {
                                    // OriginalPath is used when it is a string value naming an
                                    // existing directory; the continue moves to the next value,
                                    // and later values cannot replace this entry because both adds
                                    // check ContainsKey.
                                    if (valueName.Equals("OriginalPath") &&
                                        key.GetValueKind(valueName) == RegistryValueKind.String)
                                    {
                                        // ReSharper disable once PossibleNullReferenceException
                                        var value = key.GetValue(valueName) as string;

                                        if (!LibraryLocations.ContainsKey(guid) && Directory.Exists(value))
                                        {
                                            LibraryLocations.Add(guid, value);
                                            continue;
                                        }
                                    }

                                    // Otherwise only a string value named Path is used, and its
                                    // volume root is translated into a mounted drive path.
                                    if (!valueName.Equals("Path") ||
                                        key.GetValueKind(valueName) != RegistryValueKind.String)
                                    {
                                        continue;
                                    }

                                    // ReSharper disable once PossibleNullReferenceException
                                    var path = key.GetValue(valueName) as string;

                                    if (string.IsNullOrEmpty(path))
                                    {
                                        continue;
                                    }

                                    // A backslash is appended to the path root before the volume
                                    // lookup, and the later Substring skips as many leading
                                    // characters of path as this extended root contains.
                                    var pathRoot = Path.GetPathRoot(path) + @"\";
                                    // Null when the root cannot be mapped to a mount path; that
                                    // value is then skipped.
                                    var mountPath = GetOriginalPathFrom(pathRoot);

                                    if (string.IsNullOrWhiteSpace(mountPath))
                                    {
                                        continue;
                                    }

                                    // Joins the mount path with the rest of the stored path; for
                                    // example a mount path D:\ and a remainder Apps give D:\Apps.
                                    var mountedPath = Path.Combine(mountPath, path.Substring(pathRoot.Length));

                                    // The directory must exist now; a path that does not exist is
                                    // retried on the next call, since nothing is cached for it.
                                    if (!LibraryLocations.ContainsKey(guid) && Directory.Exists(mountedPath))
                                    {
                                        LibraryLocations.Add(guid, mountedPath);
                                    }
                                }
                            }
                        }
                    }

                    // A copy is returned so that later additions to the cache do not change a
                    // dictionary a caller is still using.
                    var result = new Dictionary<string, string>(LibraryLocations);
                    return result;
                }
            }

            /// <summary>
            /// Process-wide cache mapping a library id to its root directory; within this class
            /// entries are only added, never updated or removed.
            /// </summary>
            private static readonly Dictionary<string, string> LibraryLocations = new Dictionary<string, string>();

            /// <summary>
            /// Maps a volume name to its mount path; only successful lookups are stored.
            /// </summary>
            private static readonly Dictionary<string, string> VolumeGuidCache = new Dictionary<string, string>();
            /// <summary>
            /// Manifest objects reused across GetApplicationList calls, so unchanged files are not
            /// parsed again; entries whose file no longer exists are removed by GetManifestList.
            /// </summary>
            private static readonly List<Manifest> Manifests = new List<Manifest>();

            /// <summary>
            /// Returns an empty string rather than null when there is no record or no display_name
            /// property, which is searched at any depth of the record.
            /// </summary>
            private static string GetDisplayName(OafRecord record)
            {
                if (record == null)
                {
                    return string.Empty;
                }

                // ReSharper disable once StringLiteralTypo
                var displayName = record.GetValue("display_name");

                return displayName ?? string.Empty;
            }

            /// <summary>
            /// Only Windows reads the registry; elsewhere the result is a copy of LibraryLocations,
            /// which only the registry scan fills, so it is empty.
            /// </summary>
            private static Dictionary<string, string> GetLibraryRootPaths()
            {
                Dictionary<string, string> result;

                if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
                {
                    result = Windows.GetLibraryRootPathsInPlatform();
                }
                else
                {
                    result = new Dictionary<string, string>(LibraryLocations);
                }

                return result;
            }

            /// <summary>
            /// For each library root, uses the files ending in .json.mini in its Manifests folder,
            /// falling back to .json files only when there are none. Known files are refreshed in
            /// place, new ones parsed and added. The returned list is a copy of the whole cache, so
            /// it can also hold manifests found under roots that earlier calls passed in.
            /// </summary>
            private static List<Manifest> GetManifestList(Dictionary<string, string> libraryRootPaths)
            {
                foreach (var lib in libraryRootPaths)
                {
                    // A root without a Manifests folder contributes nothing, but manifests cached
                    // from it earlier stay in the cache.
                    var directory = new DirectoryInfo(Path.Combine(lib.Value, "Manifests"));
                    if (!directory.Exists)
                    {
                        continue;
                    }

                    var manifestFiles = directory.GetFiles("*.json.mini");
                    if (manifestFiles.Length == 0)
                    {
                        manifestFiles = directory.GetFiles("*.json");
                    }

                    foreach (var manifestFile in manifestFiles)
                    {
                        // Matched by full path: a new Manifest parses its file in the constructor,
                        // while an existing one re-parses only when its write time changed.
                        var manifest = Manifests.Find(m => m.ManifestPath.FullName == manifestFile.FullName);
                        if (manifest == null)
                        {
                            Manifests.Add(new Manifest(manifestFile));
                        }
                        else
                        {
                            manifest.Refresh();
                        }
                    }

                    // Runs after each library and drops every cached manifest whose file was
                    // missing at its last construction or refresh, including manifests from other
                    // libraries.
                    Manifests.RemoveAll(m => !m.Exists);
                }

                var result = new List<Manifest>(Manifests);
                return result;
            }

            /// <summary>
            /// Maps a volume name to its mount path through the Windows volume API and caches
            /// successful results by name. When the call reports failure, null is returned and
            /// nothing is cached, so the same lookup is tried again on the next call.
            /// </summary>
            private static string GetOriginalPathFrom(string volumeGuid)
            {
                if (string.IsNullOrWhiteSpace(volumeGuid))
                {
                    return null;
                }

                if (VolumeGuidCache.ContainsKey(volumeGuid))
                {
                    return VolumeGuidCache[volumeGuid];
                }

                // The output buffer holds 16 characters, and its length is passed to the native
                // call as the buffer size.
                var volumePathName = new string(new char[16]);
                uint lpcchReturnLength = 0;

                if (!Interop.Windows.GetVolumePathNamesForVolumeNameW(volumeGuid, volumePathName, (uint)volumePathName.Length,
                    ref lpcchReturnLength))
                {
                    return null;
                }

                // Removes the zero characters left in the fixed buffer after the returned text;
                // new char[1] holds the single character '\0'.
                volumePathName = volumePathName.TrimEnd(new char[1]);
                VolumeGuidCache.Add(volumeGuid, volumePathName);

                return volumePathName;
            }

            // ReSharper disable once ReturnTypeCanBeNotNullable
            private static Uri GetSmallLandscapeImageUri(OafRecord record)
            {
                // Reads the uri nested under small_landscape_image through the key-path lookup.
                // Blank text gives null; text that the Uri constructor rejects, such as a relative
                // path, is logged and also gives null.
                if (record == null)
                {
                    return null;
                }

                var uri = record.GetValue("small_landscape_image", "uri");
                if (string.IsNullOrWhiteSpace(uri))
                {
                    return null;
                }

                try
                {
                    var result = new Uri(uri);
                    return result;
                }
                catch (Exception e)
                {
                    Logger
                        .GetInstance(typeof(OculusVR))
                        .Error($"Can not parse small_landscape_image: \"{uri}\". message: {e.Message}",
                            "GetSmallLandscapeImageUri");
                }

                return null;
            }
        }

        // ReSharper disable once ClassNeverInstantiated.Global
        // ReSharper disable once MemberCanBePrivate.Global
        public static class Platform
        {
            /// <summary>
            /// Set only from the native init result and never reset to false; every request method
            /// and PopMessage check it before calling native code.
            /// </summary>
            private static bool _isInitialized;

            /// <summary>
            /// After one success, later calls return true without reinitializing or starting
            /// another message pump. A failed call leaves the flag false, so the next call tries
            /// the native init again.
            /// </summary>
            public static bool Initialize(string appId)
            {
                if (_isInitialized)
                {
                    return true;
                }

                _isInitialized = Windows.InitWrapperInPlatform(appId);
                // ReSharper disable once InvertIf
                if (_isInitialized)
                {
                    // The pump never ends: it runs all pending callbacks, logs any exception a
                    // callback throws and carries on, then pauses. Callbacks therefore run on the
                    // task started below, not on the thread that called Initialize.
                    Action action = () =>
                    {
                        var runner = CallbackRunner.GetInstance();
                        while (true)
                        {
                            try
                            {
                                runner.Update();
                            }
                            catch (Exception e)
                            {
                                Logger
                                    .GetInstance(typeof(OculusVR))
                                    .Error($"Can not run callbacks: {e.Message}", "Initialize");
                            }

                            // SpinUntil with a condition that is never true just waits out its 15
                            // ms timeout, giving a short pause between rounds.
                            SpinWait.SpinUntil(() => false, 15);
                        }
                        // ReSharper disable once FunctionNeverReturns
                    };

                    // ReSharper disable once CSharpWarnings::CS4014
                    Task.Factory.StartNew(action);

                    return true;
                }

                Logger
                    .GetInstance(typeof(OculusVR))
                    .Error("Can not initialize Oculus Platform API", "Initialize");

                return false;
            }

            public static bool IsInitialized()
            {
                return _isInitialized;
            }

            // ReSharper disable once MemberCanBePrivate.Global
            // ReSharper disable once UnusedMember.Global
            public static class Application
            {
                /// <summary>
                /// Returns null rather than a request when the platform is not initialized, so
                /// callers must check before chaining OnComplete. The reply is parsed as
                /// MessageWithString, which matches the Request&lt;string&gt; returned here.
                /// </summary>
                public static Request<string> LaunchOtherApp(ulong appId, object deepLinkOptions = null)
                {
                    if (!IsInitialized())
                    {
                        return null;
                    }

                    var deepLinkOptionsHandle = IntPtr.Zero;

                    // The native call's id, or 0 if the call threw, becomes the request id that
                    // the reply is matched against.
                    var requestId = Windows.ApplicationLaunchOtherAppInPlatform(appId, deepLinkOptionsHandle);

                    return new Request<string>(requestId);
                }
            }

            // ReSharper disable once MemberCanBePrivate.Global
            // ReSharper disable once UnusedMember.Global
            public static class Callback
            {
                // ReSharper disable once ClassNeverInstantiated.Local
                private class RequestCallback
                {
                    private readonly Message.Callback _messageCallback;

                    // ReSharper disable once UnusedMember.Local
                    protected RequestCallback()
                    {
                    }

                    public RequestCallback(Message.Callback callback)
                    {
                        _messageCallback = callback;
                    }

                    /// <summary>
                    /// A null delegate turns this into a no-op, and the message is then discarded.
                    /// </summary>
                    public virtual void HandleMessage(Message message)
                    {
                        if (_messageCallback == null)
                        {
                            return;
                        }

                        _messageCallback(message);
                    }
                }

                /// <summary>
                /// Typed wrapper created by Request&lt;T&gt;.OnComplete; it uses the parameterless
                /// base constructor, so the base delegate stays null and only the typed delegate is
                /// called.
                /// </summary>
                private sealed class RequestCallback<T> : RequestCallback
                {
                    private readonly Message<T>.Callback _callback;

                    public RequestCallback(Message<T>.Callback callback)
                    {
                        _callback = callback;
                    }

                    public override void HandleMessage(Message message)
                    {
                        if (_callback == null)
                        {
                            return;
                        }

                        // The message must be the Message<T> subclass ParseMessageHandle built for
                        // its type: a MessageWithString satisfies T = string, while a plain
                        // Message for the same request is logged and dropped.
                        if (message is Message<T> castMessage)
                        {
                            _callback(castMessage);
                            return;
                        }

                        Logger
                            .GetInstance(typeof(Callback))
                            .Error($"Unable to handle message: {message.GetType()}", "HandleMessage");
                    }
                }

                /// <summary>
                /// Maps each request id to its single pending callback; every access locks on the
                /// dictionary because registration happens on caller threads and dispatch on the
                /// pump task.
                /// </summary>
                private static readonly Dictionary<ulong, RequestCallback> RequestIDsToCallbacks
                    = new Dictionary<ulong, RequestCallback>();

                /// <summary>
                /// Registering twice for the same id replaces the earlier callback, so only the
                /// last one runs.
                /// </summary>
                internal static void OnComplete<T>(Request<T> request, Message<T>.Callback callback)
                {
                    lock (RequestIDsToCallbacks)
                    {
                        RequestIDsToCallbacks[request.RequestID] = new RequestCallback<T>(callback);
                    }
                }

                internal static void OnComplete(Request request, Message.Callback callback)
                {
                    lock (RequestIDsToCallbacks)
                    {
                        RequestIDsToCallbacks[request.RequestID] = new RequestCallback(callback);
                    }
                }

                /// <summary>
                /// Drains messages until PopMessage returns null, which happens for an empty queue,
                /// an uninitialized platform or a message type ParseMessageHandle does not handle.
                /// </summary>
                internal static void RunCallbacks()
                {
                    while (true)
                    {
                        var message = Message.PopMessage();
                        if (message == null)
                        {
                            break;
                        }

                        HandleMessage(message);
                    }
                }

                /// <summary>
                /// Handles at most limit messages per call; for example, limit 3 with five queued
                /// messages leaves two for the next call.
                /// </summary>
                internal static void RunLimitedCallbacks(uint limit)
                {
                    for (var i = 0; i < limit; i++)
                    {
                        var message = Message.PopMessage();
                        if (message == null)
                        {
                            break;
                        }

                        HandleMessage(message);
                    }
                }

                /// <summary>
                /// Looks up the callback under the lock but invokes it outside the lock, so other
                /// threads can register requests while a callback runs. The entry is removed in
                /// finally, so each callback runs at most once even when it throws. A message whose
                /// request id has no registration is dropped.
                /// </summary>
                private static void HandleMessage(Message message)
                {
                    RequestCallback requestCallback;
                    lock (RequestIDsToCallbacks)
                    {
                        if (!RequestIDsToCallbacks.TryGetValue(message.RequestID, out requestCallback))
                        {
                            return;
                        }
                    }

                    try
                    {
                        requestCallback.HandleMessage(message);
                    }
                    finally
                    {
                        lock (RequestIDsToCallbacks)
                        {
                            RequestIDsToCallbacks.Remove(message.RequestID);
                        }
                    }
                }
            }

            // ReSharper disable once ClassNeverInstantiated.Local
            internal class CallbackRunner
            {
                /// <summary>
                /// Double-checked singleton: volatile makes the published instance visible to other
                /// threads on the lock-free fast path.
                /// </summary>
                private static volatile CallbackRunner _instance;
                private static readonly object Lock = new object();

                private CallbackRunner()
                {
                }

                public static CallbackRunner GetInstance()
                {
                    // ReSharper disable once ConvertIfStatementToReturnStatement
                    if (_instance != null)
                    {
                        return _instance;
                    }

                    lock (Lock)
                    {
                        if (_instance == null)
                        {
                            // The second null check inside the lock stops two threads that both
                            // saw null from creating two instances.
                            _instance = new CallbackRunner();
                        }
                    }

                    return _instance;
                }

                /// <summary>
                /// Drains every queued message, since RunCallbacks is called with its default limit
                /// of 0.
                /// </summary>
                public void Update()
                {
                    Request.RunCallbacks();
                }
            }

            // ReSharper disable once MemberCanBePrivate.Global
            // ReSharper disable once UnusedMember.Global
            public static class Entitlements
            {
                /// <summary>
                /// Returns a plain Request whose reply is a plain Message without data, so the
                /// answer shows only through IsError and GetError; returns null when the platform
                /// is not initialized.
                /// </summary>
                public static Request IsUserEntitledToApplication()
                {
                    if (!IsInitialized())
                    {
                        return null;
                    }

                    var requestId = Windows.EntitlementGetIsViewerEntitledInPlatform();

                    return new Request(requestId);
                }
            }

            // ReSharper disable once ClassNeverInstantiated.Global
            // ReSharper disable once MemberCanBePrivate.Global
            public class Error
            {
                public readonly int Code;
                public readonly int HttpCode;
                public readonly string Message;

                /// <summary>
                /// Holds values copied out of the native error object, because the native message
                /// is freed right after it is parsed.
                /// </summary>
                public Error(int code, string message, int httpCode)
                {
                    Message = message;
                    Code = code;
                    HttpCode = httpCode;
                }
            }

            // ReSharper disable once ClassNeverInstantiated.Global
            // ReSharper disable once MemberCanBePrivate.Global
            public abstract class Message<T> : Message
            {
                /// <summary>
                /// Hides Message.Callback with a delegate that takes the typed message.
                /// </summary>
                public new delegate void Callback(Message<T> message);

                /// <summary>
                /// The base constructor runs first and sets the error state, so Data is read only
                /// for successful messages and keeps its default, null for strings, on errors.
                /// GetDataFromMessage runs while the native handle is still valid, before
                /// PopMessage frees it.
                /// </summary>
                protected Message(IntPtr nativeMessage)
                    : base(nativeMessage)
                {
                    if (!IsError)
                    {
                        Data = GetDataFromMessage(nativeMessage);
                    }
                }

                // ReSharper disable once MemberCanBePrivate.Global
                // ReSharper disable once UnusedAutoPropertyAccessor.Global
                public T Data { get; }

                protected abstract T GetDataFromMessage(IntPtr nativeMessage);
            }

            // ReSharper disable once ClassNeverInstantiated.Global
            // ReSharper disable once MemberCanBePrivate.Global
            public class Message
            {
                /// <summary>
                /// ParseMessageHandle builds objects only for EntitlementGetIsViewerEntitled and
                /// ApplicationLaunchOtherApp; every other value, including a native id missing from
                /// this list, reaches its default branch and is only logged.
                /// </summary>
                public enum MessageType : uint
                {
                    Unknown = 0,
                    AchievementsAddCount = 65495601,
                    AchievementsAddFields = 346693929,
                    AchievementsGetAllDefinitions = 64177549,
                    AchievementsGetAllProgress = 1335877149,
                    AchievementsGetDefinitionsByName = 1653670332,
                    AchievementsGetNextAchievementDefinitionArrayPage = 712888917,
                    AchievementsGetNextAchievementProgressArrayPage = 792913703,
                    AchievementsGetProgressByName = 354837425,
                    AchievementsUnlock = 1497156573,
                    ApplicationLifecycleGetRegisteredPids = 82169698,
                    ApplicationLifecycleGetSessionKey = 984570141,
                    ApplicationLifecycleRegisterSessionKey = 1303818232,
                    ApplicationGetVersion = 1751583246,
                    ApplicationLaunchOtherApp = 1424151032,
                    AssetFileDelete = 1834842246,
                    AssetFileDeleteById = 1525206354,
                    AssetFileDeleteByName = 1108001231,
                    AssetFileDownload = 289710021,
                    AssetFileDownloadById = 755009938,
                    AssetFileDownloadByName = 1664536314,
                    AssetFileDownloadCancel = 134927303,
                    AssetFileDownloadCancelById = 1365611796,
                    AssetFileDownloadCancelByName = 1147858170,
                    AssetFileGetList = 1258057588,
                    AssetFileStatus = 47394656,
                    AssetFileStatusById = 1570069816,
                    AssetFileStatusByName = 1104140880,
                    CloudStorageDelete = 685393261,
                    CloudStorageGetNextCloudStorageMetadataArrayPage = 1544004335,
                    CloudStorageLoad = 1082420033,
                    CloudStorageLoadBucketMetadata = 1931977997,
                    CloudStorageLoadConflictMetadata = 1146770162,
                    CloudStorageLoadHandle = 845863478,
                    CloudStorageLoadMetadata = 65446546,
                    CloudStorageResolveKeepLocal = 811109637,
                    CloudStorageResolveKeepRemote = 1965400838,
                    CloudStorageSave = 1270570030,
                    EntitlementGetIsViewerEntitled = 409688241,
                    IapConsumePurchase = 532378329,
                    IapGetNextProductArrayPage = 467225263,
                    IapGetNextPurchaseArrayPage = 1196886677,
                    IapGetProductsBySku = 2124073717,
                    IapGetViewerPurchases = 974095385,
                    IapLaunchCheckoutFlow = 1067126029,
                    LeaderboardGetEntries = 1572030284,
                    LeaderboardGetEntriesAfterRank = 406293487,
                    LeaderboardGetNextEntries = 1310751961,
                    LeaderboardGetPreviousEntries = 1224858304,
                    LeaderboardWriteEntry = 293587198,
                    LivestreamingGetStatus = 1218079125,
                    LivestreamingPauseStream = 916223619,
                    LivestreamingResumeStream = 575827343,
                    MatchmakingBrowse = 509948616,
                    MatchmakingBrowse2 = 1715641947,
                    MatchmakingCancel = 543705519,
                    MatchmakingCancel2 = 285117908,
                    MatchmakingCreateAndEnqueueRoom = 1615617480,
                    MatchmakingCreateAndEnqueueRoom2 = 693889755,
                    MatchmakingCreateRoom = 54203178,
                    MatchmakingCreateRoom2 = 1231922052,
                    MatchmakingEnqueue = 1086418033,
                    MatchmakingEnqueue2 = 303174325,
                    MatchmakingEnqueueRoom = 1888108644,
                    MatchmakingEnqueueRoom2 = 1428741028,
                    MatchmakingGetAdminSnapshot = 1008820116,
                    MatchmakingGetStats = 1123849272,
                    MatchmakingJoinRoom = 1295177725,
                    MatchmakingReportResultInsecure = 439800205,
                    MatchmakingStartMatch = 1154746693,
                    MediaShareToFacebook = 14912239,
                    NotificationGetNextRoomInviteNotificationArrayPage = 102890359,
                    NotificationGetRoomInvites = 1871801234,
                    NotificationMarkAsRead = 1903319523,
                    PartyGetCurrent = 1200830304,
                    PlatformInitializeWithAccessToken = 896085803,
                    PlatformInitializeStandaloneOculus = 1375260172,
                    PlatformInitializeAndroidAsynchronous = 450037684,
                    PlatformInitializeWindowsAsynchronous = 1839708815,
                    RoomCreateAndJoinPrivate = 1977017207,
                    RoomCreateAndJoinPrivate2 = 1513775683,
                    RoomGet = 1704628152,
                    RoomGetCurrent = 161916164,
                    RoomGetCurrentForUser = 234887141,
                    RoomGetInvitableUsers = 506615698,
                    RoomGetInvitableUsers2 = 1330899120,
                    RoomGetModeratedRooms = 159645047,
                    RoomGetNextRoomArrayPage = 1317239238,
                    RoomInviteUser = 1093266451,
                    RoomJoin = 382373641,
                    RoomJoin2 = 1303059522,
                    RoomKickUser = 1233344310,
                    RoomLaunchInvitableUserFlow = 843047539,
                    RoomLeave = 1916281973,
                    RoomSetDescription = 809796911,
                    RoomUpdateDataStore = 40779816,
                    RoomUpdateMembershipLockStatus = 923514796,
                    RoomUpdateOwner = 850803997,
                    RoomUpdatePrivateRoomJoinPolicy = 289473179,
                    UserGet = 1808768583,
                    UserGetAccessToken = 111696574,
                    UserGetLoggedInUser = 1131361373,
                    UserGetLoggedInUserFriends = 1484532365,
                    UserGetLoggedInUserFriendsAndRooms = 1585908615,
                    UserGetLoggedInUserRecentlyMetUsersAndRooms = 694139440,
                    UserGetNextUserAndRoomArrayPage = 2143146719,
                    UserGetNextUserArrayPage = 645723971,
                    UserGetOrgScopedId = 418426907,
                    UserGetSdkAccounts = 1733454467,
                    UserGetUserProof = 578880643,
                    UserLaunchProfile = 171537047,
                    VoipSetSystemVoipSuppressed = 1161808298
                }

                private readonly Error _error;
                public delegate void Callback(Message message);
                /// <summary>
                /// Matches the id returned when the request was made; Callback.HandleMessage looks
                /// up the registered callback by it.
                /// </summary>
                public ulong RequestID { get; }

                // ReSharper disable once UnusedAutoPropertyAccessor.Global
                public MessageType Type { get; }

                public bool IsError => _error != null;

                /// <summary>
                /// Copies the type, request id and any error details out of the native handle into
                /// managed fields, because PopMessage frees the handle right after construction.
                /// </summary>
                public Message(IntPtr nativeMessage)
                {
                    Type = (MessageType)Windows.MessageGetTypeInPlatform(nativeMessage);

                    var isError = Windows.MessageIsErrorInPlatform(nativeMessage);

                    RequestID = Windows.MessageGetRequestIDInPlatform(nativeMessage);

                    if (isError)
                    {
                        // The error handle belongs to the native message and is read at once into
                        // an Error object, while the message is still alive.
                        var pointer = Windows.MessageGetErrorInPlatform(nativeMessage);

                        _error = new Error(Windows.ErrorGetCodeInPlatform(pointer),
                            Windows.ErrorGetMessageInPlatform(pointer),
                            Windows.ErrorGetHttpCodeInPlatform(pointer));
                    }

                    // The native string is read here only for the debug log; MessageWithString
                    // reads it again for its Data.
                    string s = Windows.MessageGetStringInPlatform(nativeMessage);

                    Logger
                        .GetInstance(typeof(Message))
                        .Debug(s ?? $"null message string {nativeMessage}", ".ctor");
                }

                // ReSharper disable once ReturnTypeCanBeNotNullable
                public virtual Error GetError()
                {
                    return _error;
                }

                // ReSharper disable once ReturnTypeCanBeNotNullable
                public virtual string GetString()
                {
                    // Base messages carry no string; MessageWithString overrides this to return
                    // its Data.
                    return null;
                }

                // ReSharper disable once ReturnTypeCanBeNotNullable
                internal static Message ParseMessageHandle(IntPtr messageHandle)
                {
                    // A zero handle means an empty queue and gives null before any native call is
                    // made.
                    if (messageHandle.ToInt64() == 0)
                    {
                        return null;
                    }

                    Message m = null;
                    // The type is read here a second time, separately from the constructor, only
                    // to choose which class to build.
                    var type = (MessageType)Windows.MessageGetTypeInPlatform(messageHandle);
                    switch (type)
                    {
                        case MessageType.EntitlementGetIsViewerEntitled:
                        {
                            m = new Message(messageHandle);
                            break;
                        }
                        case MessageType.ApplicationLaunchOtherApp:
                        {
                            m = new MessageWithString(messageHandle);
                            break;
                        }
                        // Unknown types are logged and give null, which callers cannot tell apart
                        // from an empty queue.
                        default:
                        {
                            Logger
                                .GetInstance(typeof(Message))
                                .Error($"Unrecognized message type {type}\n", "ParseMessageHandle");
                            break;
                        }
                    }

                    return m;
                }

                // ReSharper disable once ReturnTypeCanBeNotNullable
                public static Message PopMessage()
                {
                    // Parses before freeing, so every value a Message needs must be copied during
                    // its construction; the free runs even for a zero handle.
                    if (!IsInitialized())
                    {
                        return null;
                    }

                    var messageHandle = Windows.PopMessageInPlatform();
                    var message = ParseMessageHandle(messageHandle);

                    Windows.FreeMessageInPlatform(messageHandle);
                    return message;
                }
            }

            // ReSharper disable once ClassCanBeSealed.Global
            // ReSharper disable once MemberCanBePrivate.Global
            public class MessageWithString : Message<string>
            {
                public MessageWithString(IntPtr nativeMessage) : base(nativeMessage)
                {
                }

                // ReSharper disable once ReturnTypeCanBeNotNullable
                protected override string GetDataFromMessage(IntPtr nativeMessage)
                {
                    // Decoded as UTF-8; null when the native pointer is zero or the call throws.
                    return Windows.MessageGetStringInPlatform(nativeMessage);
                }

                // ReSharper disable once ReturnTypeCanBeNotNullable
                public override string GetString()
                {
                    return Data;
                }
            }

            // ReSharper disable once MemberCanBePrivate.Global
            public sealed class Request<T> : Request
            {
                public Request(ulong requestId) : base(requestId)
                {
                }

                // ReSharper disable once ReturnTypeCanBeNotNullable
                public Request<T> OnComplete(Message<T>.Callback callback)
                {
                    // Registers a typed callback and returns this for chaining, as in
                    // LaunchOtherApp(id).OnComplete(m => ...).
                    Callback.OnComplete(this, callback);

                    return this;
                }
            }

            // ReSharper disable once MemberCanBePrivate.Global
            public class Request
            {
                public Request(ulong requestId)
                {
                    RequestID = requestId;
                }

                public ulong RequestID { get; set; }

                // ReSharper disable once ReturnTypeCanBeNotNullable
                public Request OnComplete(Message.Callback callback)
                {
                    // Registers an untyped callback that receives the plain Message, including its
                    // error state.
                    Callback.OnComplete(this, callback);

                    return this;
                }

                /// <summary>
                /// A limit of 0 means no limit, so all queued messages are handled; any positive
                /// value caps the count.
                /// </summary>
                public static void RunCallbacks(uint limit = 0)
                {
                    if (limit == 0)
                    {
                        Callback.RunCallbacks();
                        return;
                    }

                    Callback.RunLimitedCallbacks(limit);
                }
            }

            // ReSharper disable once ClassNeverInstantiated.Local
            internal static class Windows
            {
                /// <summary>
                /// UTF-8 without a byte-order mark, used to decode zero-terminated strings read
                /// from native memory.
                /// </summary>
                private static readonly UTF8Encoding NativeStringEncoding = new UTF8Encoding(false);

                /// <summary>
                /// Each native export is declared twice, against the 32-bit and the 64-bit library.
                /// The *InPlatform wrappers choose one by IntPtr.Size, and a DllImport library is
                /// loaded only when one of its imports is first called, so the other bitness is
                /// never loaded.
                /// </summary>
                [DllImport(Libraries.Libovrplatform32, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_Application_LaunchOtherApp", SetLastError = true)]
                internal static extern ulong ApplicationLaunchOtherApp32(ulong appId, IntPtr deepLinkOptions);

                [DllImport(Libraries.Libovrplatform64, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_Application_LaunchOtherApp", SetLastError = true)]
                internal static extern ulong ApplicationLaunchOtherApp64(ulong appId, IntPtr deepLinkOptions);

                [DllImport(Libraries.Libovrplatform32, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_Entitlement_GetIsViewerEntitled", SetLastError = true)]
                internal static extern ulong EntitlementGetIsViewerEntitled32();

                [DllImport(Libraries.Libovrplatform64, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_Entitlement_GetIsViewerEntitled", SetLastError = true)]
                internal static extern ulong EntitlementGetIsViewerEntitled64();

                [DllImport(Libraries.Libovrplatform32, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_Error_GetCode", SetLastError = true)]
                internal static extern int ErrorGetCode32(IntPtr errorHandle);

                [DllImport(Libraries.Libovrplatform64, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_Error_GetCode", SetLastError = true)]
                internal static extern int ErrorGetCode64(IntPtr errorHandle);

                [DllImport(Libraries.Libovrplatform32, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_Error_GetHttpCode", SetLastError = true)]
                internal static extern int ErrorGetHttpCode32(IntPtr errorHandle);

                [DllImport(Libraries.Libovrplatform64, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_Error_GetHttpCode", SetLastError = true)]
                internal static extern int ErrorGetHttpCode64(IntPtr errorHandle);

                [DllImport(Libraries.Libovrplatform32, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_Error_GetMessage", SetLastError = true)]
                internal static extern IntPtr ErrorGetMessage32(IntPtr errorHandle);

                [DllImport(Libraries.Libovrplatform64, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_Error_GetMessage", SetLastError = true)]
                internal static extern IntPtr ErrorGetMessage64(IntPtr errorHandle);

                [DllImport(Libraries.Libovrplatform32, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_FreeMessage", SetLastError = true)]
                internal static extern void FreeMessage32(IntPtr messageHandle);

                [DllImport(Libraries.Libovrplatform64, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_FreeMessage", SetLastError = true)]
                internal static extern void FreeMessage64(IntPtr messageHandle);

                [DllImport(Libraries.Libovrplatform32, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_Message_GetError", SetLastError = true)]
                internal static extern IntPtr MessageGetError32(IntPtr nativeMessage);

                [DllImport(Libraries.Libovrplatform64, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_Message_GetError", SetLastError = true)]
                internal static extern IntPtr MessageGetError64(IntPtr nativeMessage);

                [DllImport(Libraries.Libovrplatform32, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_Message_GetRequestID", SetLastError = true)]
                internal static extern ulong MessageGetRequestID32(IntPtr nativeMessage);

                [DllImport(Libraries.Libovrplatform64, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_Message_GetRequestID", SetLastError = true)]
                internal static extern ulong MessageGetRequestID64(IntPtr nativeMessage);

                [DllImport(Libraries.Libovrplatform32, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_Message_GetString", SetLastError = true)]
                internal static extern IntPtr MessageGetString32(IntPtr nativeMessage);

                [DllImport(Libraries.Libovrplatform64, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_Message_GetString", SetLastError = true)]
                internal static extern IntPtr MessageGetString64(IntPtr nativeMessage);

                [DllImport(Libraries.Libovrplatform32, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_Message_GetType", SetLastError = true)]
                internal static extern int MessageGetType32(IntPtr nativeMessage);

                [DllImport(Libraries.Libovrplatform64, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_Message_GetType", SetLastError = true)]
                internal static extern int MessageGetType64(IntPtr nativeMessage);

                [DllImport(Libraries.Libovrplatform32, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_Message_IsError", SetLastError = true)]
                internal static extern bool MessageIsError32(IntPtr nativeMessage);

                [DllImport(Libraries.Libovrplatform64, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_Message_IsError", SetLastError = true)]
                internal static extern bool MessageIsError64(IntPtr nativeMessage);

                [DllImport(Libraries.Libovrplatform32, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_PopMessage", SetLastError = true)]
                internal static extern IntPtr PopMessage32();

                [DllImport(Libraries.Libovrplatform64, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_PopMessage", SetLastError = true)]
                internal static extern IntPtr PopMessage64();

                /// <summary>
                /// The app id string is marshaled with the default ANSI character set, and the
                /// second argument is the logging callback pointer from GetCallbackPointer.
                /// </summary>
                [DllImport(Libraries.Libovrplatform32, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_UnityInitWrapperWindows", SetLastError = true)]
                internal static extern bool UnityInitWrapperWindows32(string appId, IntPtr loggingCallback);

                [DllImport(Libraries.Libovrplatform64, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_UnityInitWrapperWindows", SetLastError = true)]
                internal static extern bool UnityInitWrapperWindows64(string appId, IntPtr loggingCallback);

                /// <summary>
                /// Every wrapper below follows one pattern: an 8-byte IntPtr means a 64-bit process
                /// and selects the 64 export, any exception (such as a library or export that
                /// cannot be loaded) is logged, and a neutral value is returned. Here that value is
                /// request id 0, which still becomes a Request.
                /// </summary>
                internal static ulong ApplicationLaunchOtherAppInPlatform(ulong appId, IntPtr deeplinkOptions)
                {
                    var is64 = IntPtr.Size == 8;

                    try
                    {
                        return is64
                            ? ApplicationLaunchOtherApp64(appId, deeplinkOptions)
                            : ApplicationLaunchOtherApp32(appId, deeplinkOptions);
                    }
                    catch (Exception e)
                    {
                        Logger
                            .GetInstance(typeof(OculusVR))
                            .Error($"Can not launch other application: {e.Message}",
                                nameof(ApplicationLaunchOtherAppInPlatform));
                    }

                    return 0;
                }

                internal static ulong EntitlementGetIsViewerEntitledInPlatform()
                {
                    var is64 = IntPtr.Size == 8;

                    try
                    {
                        return is64 ? EntitlementGetIsViewerEntitled64() : EntitlementGetIsViewerEntitled32();
                    }
                    catch (Exception e)
                    {
                        Logger.GetInstance(typeof(OculusVR))
                            .Error($"Can not get viewer entitlement: {e.Message}",
                                nameof(EntitlementGetIsViewerEntitledInPlatform));
                    }

                    return 0;
                }

                /// <summary>
                /// 0 on failure, which is also what the Error object then stores as its code.
                /// </summary>
                internal static int ErrorGetCodeInPlatform(IntPtr errorHandle)
                {
                    var is64 = IntPtr.Size == 8;

                    try
                    {
                        return is64 ? ErrorGetCode64(errorHandle) : ErrorGetCode32(errorHandle);
                    }
                    catch (Exception e)
                    {
                        Logger.GetInstance(typeof(OculusVR))
                            .Error($"Can not get error code: {e.Message}", nameof(ErrorGetCodeInPlatform));
                    }

                    return 0;
                }

                internal static int ErrorGetHttpCodeInPlatform(IntPtr errorHandle)
                {
                    var is64 = IntPtr.Size == 8;

                    try
                    {
                        return is64 ? ErrorGetHttpCode64(errorHandle) : ErrorGetHttpCode32(errorHandle);
                    }
                    catch (Exception e)
                    {
                        Logger.GetInstance(typeof(OculusVR))
                            .Error($"Can not get error http code: {e.Message}", nameof(ErrorGetHttpCodeInPlatform));
                    }

                    return 0;
                }

                // ReSharper disable once ReturnTypeCanBeNotNullable
                internal static string ErrorGetMessageInPlatform(IntPtr errorHandle)
                {
                    var is64 = IntPtr.Size == 8;

                    try
                    {
                        // GetStringFromNative turns a zero pointer into null, so an error without
                        // message text yields a null Message.
                        return is64 ? GetStringFromNative(ErrorGetMessage64(errorHandle)) : GetStringFromNative(ErrorGetMessage32(errorHandle));
                    }
                    catch (Exception e)
                    {
                        Logger.GetInstance(typeof(OculusVR))
                            .Error($"Can not get error message: {e.Message}", nameof(ErrorGetMessageInPlatform));
                    }

                    return null;
                }

                /// <summary>
                /// Exceptions from the native free are logged and swallowed, so PopMessage still
                /// returns the parsed message.
                /// </summary>
                internal static void FreeMessageInPlatform(IntPtr messageHandle)
                {
                    var is64 = IntPtr.Size == 8;

                    try
                    {
                        if (is64)
                        {
                            FreeMessage64(messageHandle);
                        }
                        else
                        {
                            FreeMessage32(messageHandle);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.GetInstance(typeof(OculusVR))
                            .Error($"Can not free message: {e.Message}", nameof(FreeMessageInPlatform));
                    }
                }

                /// <summary>
                /// Zero means no logging callback is handed to the native initialization.
                /// </summary>
                internal static IntPtr GetCallbackPointer()
                {
                    return IntPtr.Zero;
                }

                /// <summary>
                /// Counts bytes up to the first zero byte, so the pointer must reference a
                /// zero-terminated buffer; for example, the bytes o, k, 0 give 2.
                /// </summary>
                internal static int GetNativeStringLengthNotIncludingNullTerminator(IntPtr pointer)
                {
                    var index = 0;
                    while (Marshal.ReadByte(pointer, index) != 0)
                    {
                        index++;
                    }

                    return index;
                }

                // ReSharper disable once ReturnTypeCanBeNotNullable
                internal static string GetStringFromNative(IntPtr pointer)
                {
                    if (pointer == IntPtr.Zero)
                    {
                        return null;
                    }

                    // Copies exactly the counted bytes, so the terminator is not decoded; an empty
                    // native string gives an empty managed string.
                    var length = GetNativeStringLengthNotIncludingNullTerminator(pointer);
                    var buffer = new byte[length];

                    Marshal.Copy(pointer, buffer, 0, length);

                    return NativeStringEncoding.GetString(buffer);
                }

                /// <summary>
                /// Returns false when the native init reports failure or throws, for example when
                /// the matching library cannot be loaded; Platform.Initialize then logs and stays
                /// uninitialized.
                /// </summary>
                internal static bool InitWrapperInPlatform(string appId)
                {
                    var is64 = IntPtr.Size == 8;

                    try
                    {
                        return is64
                            ? UnityInitWrapperWindows64(appId, GetCallbackPointer())
                            : UnityInitWrapperWindows32(appId, GetCallbackPointer());
                    }
                    catch (Exception e)
                    {
                        Logger.GetInstance(typeof(OculusVR))
                            .Error($"Can not initialize wrapper: {e.Message}", nameof(InitWrapperInPlatform));
                    }

                    return false;
                }

                internal static IntPtr MessageGetErrorInPlatform(IntPtr nativeMessage)
                {
                    var is64 = IntPtr.Size == 8;

                    try
                    {
                        return is64 ? MessageGetError64(nativeMessage) : MessageGetError32(nativeMessage);
                    }
                    catch (Exception e)
                    {
                        Logger.GetInstance(typeof(OculusVR))
                            .Error($"Can not get message error: {e.Message}", nameof(MessageGetErrorInPlatform));
                    }

                    return IntPtr.Zero;
                }

                // ReSharper disable once ReturnTypeCanBeNotNullable
                internal static string MessageGetStringInPlatform(IntPtr nativeMessage)
                {
                    var is64 = IntPtr.Size == 8;

                    try
                    {
                        return is64 ? GetStringFromNative(MessageGetString64(nativeMessage)) : GetStringFromNative(MessageGetString32(nativeMessage));
                    }
                    catch (Exception e)
                    {
                        Logger.GetInstance(typeof(OculusVR))
                            .Error($"Can not get message string: {e.Message}", nameof(MessageGetStringInPlatform));
                    }

                    return null;
                }

                /// <summary>
                /// Callers cast the int to MessageType, so the 0 returned on failure maps to
                /// Unknown.
                /// </summary>
                internal static int MessageGetTypeInPlatform(IntPtr nativeMessage)
                {
                    var is64 = IntPtr.Size == 8;

                    try
                    {
                        return is64 ? MessageGetType64(nativeMessage) : MessageGetType32(nativeMessage);
                    }
                    catch (Exception e)
                    {
                        Logger.GetInstance(typeof(OculusVR))
                            .Error($"Can not get message type: {e.Message}", nameof(MessageGetTypeInPlatform));
                    }

                    return 0;
                }

                /// <summary>
                /// 0 on failure; that id is then looked up among the registered callbacks like any
                /// other.
                /// </summary>
                internal static ulong MessageGetRequestIDInPlatform(IntPtr nativeMessage)
                {
                    var is64 = IntPtr.Size == 8;

                    try
                    {
                        return is64 ? MessageGetRequestID64(nativeMessage) : MessageGetRequestID32(nativeMessage);
                    }
                    catch (Exception e)
                    {
                        Logger.GetInstance(typeof(OculusVR))
                            .Error($"Can not get message request id: {e.Message}",
                                nameof(MessageGetRequestIDInPlatform));
                    }

                    return 0;
                }

                internal static bool MessageIsErrorInPlatform(IntPtr nativeMessage)
                {
                    var is64 = IntPtr.Size == 8;

                    try
                    {
                        return is64 ? MessageIsError64(nativeMessage) : MessageIsError32(nativeMessage);
                    }
                    catch (Exception e)
                    {
                        Logger.GetInstance(typeof(OculusVR))
                            .Error($"Can not check if message is error: {e.Message}",
                                nameof(MessageIsErrorInPlatform));
                    }

                    return false;
                }

                /// <summary>
                /// IntPtr.Zero means no message, either because the queue is empty or because the
                /// native call threw.
                /// </summary>
                internal static IntPtr PopMessageInPlatform()
                {
                    var is64 = IntPtr.Size == 8;

                    try
                    {
                        return is64 ? PopMessage64() : PopMessage32();
                    }
                    catch (Exception e)
                    {
                        Logger.GetInstance(typeof(OculusVR))
                            .Error($"Can not pop message: {e.Message}", nameof(PopMessageInPlatform));
                    }

                    return IntPtr.Zero;
                }
            }
        }

        // ReSharper disable once ClassNeverInstantiated.Global
        // ReSharper disable once MemberCanBePrivate.Global
        public static class Runtime
        {
            // ReSharper disable once ClassNeverInstantiated.Global
            // ReSharper disable once MemberCanBePrivate.Global
            public class HmdDesc
            {
                public HmdType Type;

                // ReSharper disable once UnusedMember.Global
                public string ProductName;

                // ReSharper disable once UnusedMember.Global
                public string Manufacturer;

                // ReSharper disable once UnusedMember.Global
                public short VendorId;

                // ReSharper disable once UnusedMember.Global
                public short ProductId;

                // ReSharper disable once UnusedMember.Global
                public string SerialNumber;

                // ReSharper disable once UnusedMember.Global
                public short FirmwareMajor;

                // ReSharper disable once UnusedMember.Global
                public short FirmwareMinor;

                // ReSharper disable once UnusedMember.Global
                public HmdCaps AvailableHmdCaps;

                // ReSharper disable once UnusedMember.Global
                public HmdCaps DefaultHmdCaps;

                // ReSharper disable once UnusedMember.Global
                public TrackingCaps AvailableTrackingCaps;

                // ReSharper disable once UnusedMember.Global
                public TrackingCaps DefaultTrackingCaps;

                // ReSharper disable once UnusedMember.Global
                public FovPort[] DefaultEyeFov;

                // ReSharper disable once UnusedMember.Global
                public FovPort[] MaxEyeFov;

                // ReSharper disable once UnusedMember.Global
                public Sizei Resolution;

                public float DisplayRefreshRate;

                public HmdDesc()
                {
                }

                /// <summary>
                /// Copies the marshaled 32-bit layout into a class whose shape does not depend on
                /// bitness; the fixed byte arrays are decoded as UTF-8 into strings.
                /// </summary>
                public HmdDesc(HmdDesc32 hmdDesc32)
                {
                    Type = hmdDesc32.Type;
                    // ReSharper disable once PossibleNullReferenceException
                    ProductName = Encoding.UTF8.GetString(hmdDesc32.ProductNameBytes);
                    Manufacturer = Encoding.UTF8.GetString(hmdDesc32.ManufacturerBytes);
                    VendorId = hmdDesc32.VendorId;
                    ProductId = hmdDesc32.ProductId;
                    SerialNumber = Encoding.UTF8.GetString(hmdDesc32.SerialNumber);
                    FirmwareMajor = hmdDesc32.FirmwareMajor;
                    FirmwareMinor = hmdDesc32.FirmwareMinor;
                    AvailableHmdCaps = hmdDesc32.AvailableHmdCaps;
                    DefaultHmdCaps = hmdDesc32.DefaultHmdCaps;
                    AvailableTrackingCaps = hmdDesc32.AvailableTrackingCaps;
                    DefaultTrackingCaps = hmdDesc32.DefaultTrackingCaps;
                    DefaultEyeFov = hmdDesc32.DefaultEyeFov;
                    MaxEyeFov = hmdDesc32.MaxEyeFov;
                    Resolution = hmdDesc32.Resolution;
                    DisplayRefreshRate = hmdDesc32.DisplayRefreshRate;
                }

                /// <summary>
                /// Same copy from the 64-bit layout; its padding fields have no counterpart in the
                /// class.
                /// </summary>
                public HmdDesc(HmdDesc64 hmdDesc64)
                {
                    Type = hmdDesc64.Type;
                    // ReSharper disable once PossibleNullReferenceException
                    ProductName = Encoding.UTF8.GetString(hmdDesc64.ProductNameBytes);
                    Manufacturer = Encoding.UTF8.GetString(hmdDesc64.ManufacturerBytes);
                    VendorId = hmdDesc64.VendorId;
                    ProductId = hmdDesc64.ProductId;
                    SerialNumber = Encoding.UTF8.GetString(hmdDesc64.SerialNumber);
                    FirmwareMajor = hmdDesc64.FirmwareMajor;
                    FirmwareMinor = hmdDesc64.FirmwareMinor;
                    AvailableHmdCaps = hmdDesc64.AvailableHmdCaps;
                    DefaultHmdCaps = hmdDesc64.DefaultHmdCaps;
                    AvailableTrackingCaps = hmdDesc64.AvailableTrackingCaps;
                    DefaultTrackingCaps = hmdDesc64.DefaultTrackingCaps;
                    DefaultEyeFov = hmdDesc64.DefaultEyeFov;
                    MaxEyeFov = hmdDesc64.MaxEyeFov;
                    Resolution = hmdDesc64.Resolution;
                    DisplayRefreshRate = hmdDesc64.DisplayRefreshRate;
                }
            }

            // ReSharper disable once ClassNeverInstantiated.Global
            // ReSharper disable once MemberCanBePrivate.Global
            [StructLayout(LayoutKind.Sequential, Pack = 8)]
            // ReSharper disable once ClassCanBeSealed.Global
            public class InitParams
            {
                // ReSharper disable once UnusedMember.Global
                // ReSharper disable once FieldCanBeMadeReadOnly.Global
                public InitFlags Flags;

                // ReSharper disable once FieldCanBeMadeReadOnly.Global
                // ReSharper disable once UnusedMember.Global
                public uint RequestedMinorVersion;

                // ReSharper disable once FieldCanBeMadeReadOnly.Global
                [MarshalAs(UnmanagedType.FunctionPtr)]
                // ReSharper disable once UnusedMember.Global
                public LogCallback LogCallback;

                // ReSharper disable once UnusedMember.Global
                // ReSharper disable once FieldCanBeMadeReadOnly.Global
                public UIntPtr UserData;

                // ReSharper disable once FieldCanBeMadeReadOnly.Global
                // ReSharper disable once UnusedMember.Global
                public uint ConnectionTimeoutMS;

                /// <summary>
                /// Leaves every field zero: no flags, minor version 0, no log callback, null user
                /// data and a zero timeout.
                /// </summary>
                public InitParams()
                {
                }

                /// <summary>
                /// Sets only flags and the requested minor version; LogCallback stays null and
                /// ConnectionTimeoutMS stays 0.
                /// </summary>
                public InitParams(InitFlags flags, uint requestedMinorVersion)
                {
                    Flags = flags;
                    RequestedMinorVersion = requestedMinorVersion;
                }
            }

            // ReSharper disable once ClassNeverInstantiated.Local
            internal static class Windows
            {
                [DllImport(Libraries.Libovrrt32, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_GetVersionString", SetLastError = true)]
                internal static extern IntPtr GetVersionString32();

                [DllImport(Libraries.Libovrrt64, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_GetVersionString", SetLastError = true)]
                internal static extern IntPtr GetVersionString64();

                /// <summary>
                /// InitParams is a class with sequential layout, so the marshaler passes a pointer
                /// to a native copy of its fields, with LogCallback converted to a function
                /// pointer.
                /// </summary>
                [DllImport(Libraries.Libovrrt32, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_Initialize", SetLastError = true)]
                [SuppressUnmanagedCodeSecurity]
                internal static extern Result Initialize32(InitParams parameters);

                [DllImport(Libraries.Libovrrt64, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_Initialize", SetLastError = true)]
                internal static extern Result Initialize64(InitParams parameters);

                [DllImport(Libraries.Libovrrt32, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_Shutdown", SetLastError = true)]
                internal static extern void Shutdown32();

                [DllImport(Libraries.Libovrrt64, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true,
                    EntryPoint = "ovr_Shutdown", SetLastError = true)]
                internal static extern void Shutdown64();

                // ReSharper disable once ReturnTypeCanBeNotNullable
                public static FileInfo GetFullFilePath(string fileName)
                {
                    // A name that exists relative to the current directory, or as an absolute
                    // path, wins. Otherwise each PATH entry, split on semicolons, is tried in
                    // order and the first existing file is returned, or null. Path.Combine can
                    // throw for entries with invalid characters, and IsInSearchPath catches that.
                    if (File.Exists(fileName))
                    {
                        return new FileInfo(Path.GetFullPath(fileName));
                    }

                    var path = Environment.GetEnvironmentVariable("PATH");
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        Logger
                            .GetInstance(typeof(OculusVR))
                            .Error("Can not find PATH environment variable", "GetFullFilePath");

                        return null;
                    }

                    // The query is lazy, so FirstOrDefault stops at the first hit; for example,
                    // with PATH C:\a;C:\b and the file only in C:\b, the result is C:\b plus the
                    // file name.
                    var result = path.Split(';')
                        .Select(directory =>
                        {
                            return Path.Combine(directory, fileName);
                        })
                        .Where(fullPath =>
                        {
                            return File.Exists(fullPath);
                        })
                        .Select(fullPath =>
                        {
                            return new FileInfo(fullPath);
                        })
                        .FirstOrDefault();

                    return result;
                }

                /// <summary>
                /// Fills three independent flags. API readiness needs all four libraries to be
                /// findable; the service counts as running when the named event can be opened, and
                /// the headset as connected when that event is signaled within the timeout. When
                /// the event cannot be opened the wait is skipped, and both later flags stay false.
                /// </summary>
                internal static DetectResult DetectInPlatform(uint timeoutMilliseconds)
                {
                    // The platform library constants lack the .dll suffix, so it is appended for
                    // the file search; the runtime constants already end in .dll.
                    var result = new DetectResult
                    {
                        OculusAPIReady = IsInSearchPath(Libraries.Libovrplatform32 + ".dll") &&
                                         IsInSearchPath(Libraries.Libovrplatform64 + ".dll") &&
                                         IsInSearchPath(Libraries.Libovrrt32) && IsInSearchPath(Libraries.Libovrrt64)
                    };

                    // ReSharper disable once InconsistentNaming
                    var ovrEvent = Interop.Windows.OpenEventW(
                        Interop.Windows.SynchronizationObjectAccessRight.Synchronize, false, "OculusHMDConnected");

                    if (ovrEvent == IntPtr.Zero)
                    {
                        return result;
                    }

                    result.OculusServiceRunning = true;

                    // Blocks for up to timeoutMilliseconds; a timeout of 0 just tests the current
                    // state without waiting.
                    var waitResult = Interop.Windows.WaitForSingleObject(ovrEvent, timeoutMilliseconds);
                    // Only the signaled result counts as connected; a timeout or a failed wait
                    // leaves the flag false.
                    if (waitResult != Interop.Windows.WaitObject0)
                    {
                        return result;
                    }

                    result.OculusHMDConnected = true;
                    return result;
                }

                // ReSharper disable once ReturnTypeCanBeNotNullable
                internal static string GetVersionStringInPlatform()
                {
                    var is64 = IntPtr.Size == 8;

                    try
                    {
                        // PtrToStringAnsi returns null for a zero pointer; any load or call
                        // failure falls back to the text Unknown version.
                        return Marshal.PtrToStringAnsi(is64 ? GetVersionString64() : GetVersionString32());
                    }
                    catch (Exception e)
                    {
                        Logger.GetInstance(typeof(OculusVR))
                            .Error($"Can not get version string: {e.Message}", nameof(GetVersionStringInPlatform));
                    }

                    return "Unknown version";
                }

                /// <summary>
                /// Unlike the Platform wrappers, this has no exception handling: a library that
                /// cannot be loaded throws to the caller instead of producing a Result.
                /// </summary>
                public static Result InitializeInPlatform(InitParams initParams)
                {
                    var is64 = IntPtr.Size == 8;

                    return is64 ? Initialize64(initParams) : Initialize32(initParams);
                }

                // ReSharper disable once MemberCanBePrivate.Local
                internal static bool IsInSearchPath(string fileName)
                {
                    // Blank names are false without any search; exceptions from path handling are
                    // logged and count as not found.
                    if (string.IsNullOrWhiteSpace(fileName))
                    {
                        return false;
                    }

                    FileInfo file = null;

                    try
                    {
                        file = GetFullFilePath(fileName);
                    }
                    catch (Exception e)
                    {
                        Logger.GetInstance(typeof(OculusVR))
                            .Error($"Can not find file in search path: {e.Message}", nameof(IsInSearchPath));
                    }

                    return file != null;
                }

                /// <summary>
                /// Calls the native shutdown for the current bitness; exceptions are not caught.
                /// </summary>
                public static void ShutdownInPlatform()
                {
                    var is64 = IntPtr.Size == 8;

                    if (is64)
                    {
                        Shutdown64();
                    }
                    else
                    {
                        Shutdown32();
                    }
                }
            }

            /// <summary>
            /// The default value has all three flags false, which is also what Detect returns off
            /// Windows.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 8)]
            public struct DetectResult
            {
                public bool OculusServiceRunning;
                public bool OculusHMDConnected;
                public bool OculusAPIReady;
            }

            /// <summary>
            /// Four floats packed at 4-byte alignment, embedded by value in the HmdDesc layouts.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 4)]
            public struct FovPort
            {
                public float UpTan;
                public float DownTan;
                public float LeftTan;
                public float RightTan;
            }

            [Flags]
            public enum HmdCaps : uint
            {
                None = 0,
                DebugDevice = 16,
                EnumSize = int.MaxValue
            }

            // ReSharper disable once InconsistentNaming
            public struct HmdDesc32
            {
                /// <summary>
                /// Mirrors the native descriptor for 32-bit processes with default sequential
                /// layout; the ByValArray sizes fix the inline lengths the marshaler copies: 64, 64
                /// and 24 bytes, and two FovPorts for each eye array.
                /// </summary>
                public HmdType Type;

                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
                public byte[] ProductNameBytes;

                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
                public byte[] ManufacturerBytes;

                public short VendorId;
                public short ProductId;

                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
                public byte[] SerialNumber;
                public short FirmwareMajor;
                public short FirmwareMinor;

                // ReSharper disable once UnusedMember.Global
                // ReSharper disable once FieldCanBeMadeReadOnly.Global
                public HmdCaps AvailableHmdCaps;

                // ReSharper disable once FieldCanBeMadeReadOnly.Global
                // ReSharper disable once UnusedMember.Global
                public HmdCaps DefaultHmdCaps;

                // ReSharper disable once FieldCanBeMadeReadOnly.Global
                // ReSharper disable once UnusedMember.Global
                public TrackingCaps AvailableTrackingCaps;

                // ReSharper disable once FieldCanBeMadeReadOnly.Global
                // ReSharper disable once UnusedMember.Global
                public TrackingCaps DefaultTrackingCaps;

                // ReSharper disable once FieldCanBeMadeReadOnly.Global
                // ReSharper disable once UnusedMember.Global
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
                public FovPort[] DefaultEyeFov;

                // ReSharper disable once FieldCanBeMadeReadOnly.Global
                // ReSharper disable once UnusedMember.Global
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
                public FovPort[] MaxEyeFov;

                // ReSharper disable once FieldCanBeMadeReadOnly.Global
                // ReSharper disable once UnusedMember.Global
                public Sizei Resolution;

                // ReSharper disable once FieldCanBeMadeReadOnly.Global
                public float DisplayRefreshRate;
            }

            // ReSharper disable once InconsistentNaming
            public struct HmdDesc64
            {
                /// <summary>
                /// 64-bit counterpart with the same fields plus Pad0 after Type and Pad1 at the
                /// end, which shift the following fields and the total size to match the 64-bit
                /// native layout.
                /// </summary>
                public HmdType Type;

#pragma warning disable 169
                // ReSharper disable once UnusedMember.Local
                // ReSharper disable once FieldCanBeMadeReadOnly.Local
                private int Pad0;
#pragma warning restore 169

                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
                public byte[] ProductNameBytes;

                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
                public byte[] ManufacturerBytes;

                public short VendorId;
                public short ProductId;

                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
                public byte[] SerialNumber;
                public short FirmwareMajor;
                public short FirmwareMinor;

                // ReSharper disable once UnusedMember.Global
                // ReSharper disable once FieldCanBeMadeReadOnly.Global
                public HmdCaps AvailableHmdCaps;

                // ReSharper disable once FieldCanBeMadeReadOnly.Global
                public HmdCaps DefaultHmdCaps;

                // ReSharper disable once FieldCanBeMadeReadOnly.Global
                public TrackingCaps AvailableTrackingCaps;

                // ReSharper disable once FieldCanBeMadeReadOnly.Global
                public TrackingCaps DefaultTrackingCaps;

                // ReSharper disable once FieldCanBeMadeReadOnly.Global
                // ReSharper disable once UnusedMember.Global
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
                public FovPort[] DefaultEyeFov;

                // ReSharper disable once FieldCanBeMadeReadOnly.Global
                // ReSharper disable once UnusedMember.Global
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
                public FovPort[] MaxEyeFov;

                // ReSharper disable once UnusedMember.Global
                // ReSharper disable once FieldCanBeMadeReadOnly.Global
                public Sizei Resolution;

                // ReSharper disable once FieldCanBeMadeReadOnly.Global
                public float DisplayRefreshRate;

#pragma warning disable 169
                // ReSharper disable once UnusedMember.Local
                // ReSharper disable once FieldCanBeMadeReadOnly.Local
                private int Pad1;
#pragma warning restore 169
            }

            public enum HmdType
            {
                None = 0,
                DK1 = 3,
                DKHD = 4,
                DK2 = 6,
                CB = 8,
                Other = 9,
                E3_2015 = 10,
                ES06 = 11,
                ES09 = 12,
                ES11 = 13,
                CV1 = 14,
                EnumSize = int.MaxValue
            }

            [Flags]
            public enum InitFlags : uint
            {
                Debug = 1,
                RequestVersion = 4,
                Invisible = 16,
                MixedRendering = 32,
                FocusAware = 64,
                WritableBits = 16777215,
                EnumSize = int.MaxValue
            }

            /// <summary>
            /// Cdecl delegate type so that it can be placed in InitParams and marshaled as a native
            /// function pointer.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public delegate void LogCallback(UIntPtr userData, LogLevel level, string message);

            public enum LogLevel
            {
                Debug = 0,
                Info = 1,
                Error = 2,
                EnumSize = int.MaxValue
            }

            /// <summary>
            /// Non-negative values are successes and negative ones errors, which is exactly the
            /// test IsSuccess applies.
            /// </summary>
            public enum Result
            {
                Success = 0,
                SuccessNotVisible = 1000,
                SuccessBoundaryInvalid = 1001,
                SuccessDeviceUnavailable = 1002,
                ErrorMemoryAllocationFailure = -1000,
                ErrorInvalidSession = -1002,
                ErrorTimeout = -1003,
                ErrorNotInitialized = -1004,
                ErrorInvalidParameter = -1005,
                ErrorServiceError = -1006,
                ErrorNoHmd = -1007,
                ErrorUnsupported = -1009,
                ErrorDeviceUnavailable = -1010,
                ErrorInvalidHeadsetOrientation = -1011,
                ErrorClientSkippedDestroy = -1012,
                ErrorClientSkippedShutdown = -1013,
                ErrorServiceDeadlockDetected = -1014,
                ErrorInvalidOperation = -1015,
                ErrorInsufficientArraySize = -1016,
                ErrorNoExternalCameraInfo = -1017,
                ErrorLostTracking = -1018,
                ErrorExternalCameraInitializedFailed = -1019,
                ErrorExternalCameraCaptureFailed = -1020,
                ErrorExternalCameraNameListsBufferSize = -1021,
                ErrorExternalCameraNameListsMistmatch = -1022,
                ErrorExternalCameraNotCalibrated = -1023,
                ErrorExternalCameraNameWrongSize = -1024,
                ErrorAudioDeviceNotFound = -2001,
                ErrorAudioComError = -2002,
                ErrorInitialize = -3000,
                ErrorLibLoad = -3001,
                ErrorLibVersion = -3002,
                ErrorServiceConnection = -3003,
                ErrorServiceVersion = -3004,
                ErrorIncompatibleOS = -3005,
                ErrorDisplayInit = -3006,
                ErrorServerStart = -3007,
                ErrorReinitialization = -3008,
                ErrorMismatchedAdapters = -3009,
                ErrorLeakingResources = -3010,
                ErrorClientVersion = -3011,
                ErrorOutOfDateOS = -3012,
                ErrorOutOfDateGfxDriver = -3013,
                ErrorIncompatibleGPU = -3014,
                ErrorNoValidVRDisplaySystem = -3015,
                ErrorObsolete = -3016,
                ErrorDisabledOrDefaultAdapter = -3017,
                ErrorHybridGraphicsNotSupported = -3018,
                ErrorDisplayManagerInit = -3019,
                ErrorTrackerDriverInit = -3020,
                ErrorLibSignCheck = -3021,
                ErrorLibPath = -3022,
                ErrorLibSymbols = -3023,
                ErrorRemoteSession = -3024,
                ErrorInitializeVulkan = -3025,
                ErrorBlacklistedGfxDriver = -3026,
                ErrorDisplayLost = -6000,
                ErrorTextureSwapChainFull = -6001,
                ErrorTextureSwapChainInvalid = -6002,
                ErrorGraphicsDeviceReset = -6003,
                ErrorDisplayRemoved = -6004,
                ErrorContentProtectionNotAvailable = -6005,
                ErrorApplicationInvisible = -6006,
                ErrorDisallowed = -6007,
                ErrorDisplayPluggedIncorrectly = -6008,
                ErrorDisplayLimitReached = -6009,
                ErrorRuntimeException = -7000,
                ErrorNoCalibration = -9000,
                ErrorOldVersion = -9001,
                ErrorMisformattedBlock = -9002
            }

            [Flags]
            public enum TrackingCaps : uint
            {
                None = 0,
                Orientation = 16,
                MagYawCorrection = 32,
                Position = 64,
                EnumSize = int.MaxValue
            }

            public struct Sizei
            {
                public int Width;
                public int Height;
            }

            public static uint MinorVersion = 25;

            // ReSharper disable once MemberCanBePrivate.Global
            // ReSharper disable once UnusedMember.Global
            public static string GetVersionString()
            {
                // Off Windows a fixed message is returned and no native code is called.
                if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
                {
                    return Windows.GetVersionStringInPlatform();
                }

                return "Unsupported platform to get version";
            }

            /// <summary>
            /// Off Windows returns ErrorIncompatibleOS without touching native code; on Windows,
            /// exceptions from loading the library reach the caller.
            /// </summary>
            public static Result Initialize(InitParams initParams)
            {
                if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
                {
                    return Windows.InitializeInPlatform(initParams);
                }

                return Result.ErrorIncompatibleOS;
            }

            // ReSharper disable once MemberCanBePrivate.Global
            // ReSharper disable once UnusedMember.Global
            public static bool IsSuccess(Result result)
            {
                // Example: SuccessNotVisible (1000) passes, while ErrorTimeout (-1003) fails.
                return ((int)result) >= 0;
            }

            /// <summary>
            /// Does nothing off Windows.
            /// </summary>
            public static void Shutdown()
            {
                if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
                {
                    Windows.ShutdownInPlatform();
                }
            }

            // ReSharper disable once MemberCanBePrivate.Global
            // ReSharper disable once UnusedMember.Global
            public static DetectResult Detect(uint timeoutMilliseconds)
            {
                // Off Windows returns a DetectResult with all flags false, without checking files
                // or events.
                if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
                {
                    return Windows.DetectInPlatform(timeoutMilliseconds);
                }

                var result = new DetectResult();
                return result;
            }
        }

        /// <summary>
        /// Library file names the imports bind to; DllImport appends .dll to the platform names
        /// when loading, while the runtime names already include it.
        /// </summary>
        internal static class Libraries
        {
            public const string Libovrplatform32 = "LibOVRPlatform32_1";

            public const string Libovrplatform64 = "LibOVRPlatform64_1";

            public const string Libovrrt32 = "LibOVRRT32_1.dll";

            public const string Libovrrt64 = "LibOVRRT64_1.dll";
        }
    }
}
