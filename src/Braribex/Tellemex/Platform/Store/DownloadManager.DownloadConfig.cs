/*
 * Supplies settings for the store download code: a per-user cache path and fixed folder and
 * extension names, plus static getters that read a named key from the shared Config instance and
 * fall back to a FeatureFactory.Internal default. The parallel-count getters accept only 1 to 8,
 * and the sleep-interval getters reject negatives; anything outside those ranges is replaced by
 * the default. The update-V3 URI is taken from config first, then from country settings, then from
 * a built-in base, and UpdateV3DownloadPath is appended to it. Each getter queries Config on every
 * call instead of caching the result.
 */
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;
using System;
using System.IO;

namespace Braribex.Tellemex.Platform.Store
{
    internal abstract partial class DownloadManager
    {
        public partial class DownloadConfig
        {
            /// <summary>
            /// Built once, when the type is initialized, from the local application data folder.
            /// Unlike the two fields below it is not readonly, so other code can reassign it at run
            /// time.
            /// </summary>
            public static string DownloadCacheFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                                    "BRARIBEX", "Tellemex", "Download");
            public static readonly string ZipDestRelFolder = "_zip__dest";
            public static readonly string DotZip = ".zip";

            /// <summary>
            /// Values are explicit, and Unknown is 0, so a field of this type that was never
            /// assigned reads as Unknown.
            /// </summary>
            internal enum DrmFormat
            {
                Unknown = 0,
                InsideSecureWinV1 = 1,
                InsideSecureWinV2 = 2
            }

            /// <summary>
            /// The config key takes precedence. The country-settings chain only supplies the
            /// fallback passed to Get, and each ?. step yields null if a manager, its settings or
            /// the "update" URI is missing. That chain is evaluated as an argument even when the
            /// config key is set.
            /// </summary>
            internal static string GetUpdateV3DownloadUriWith(AccountProxy accountProxy)
            {
                string storeDownloadUpdateV3BaseUri = Braribex.Vita.Core.Config.Config.GetInstance().Get(
                                "BraribexTellemexPlatformStoreDownloadUpdateV3BaseUri",
                                CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager()?.GetCountrySettings()?.GetServiceBaseUri("update")?.ToString());
                // A whitespace-only value counts as missing, just as null or empty does.
                if (string.IsNullOrWhiteSpace(storeDownloadUpdateV3BaseUri))
                {
                    storeDownloadUpdateV3BaseUri = FeatureFactory.Internal.StoreDownloadUpdateV3BaseUri;
                }

                // TrimEnd strips every trailing slash from the base before the path is appended,
                // so "x//" becomes "x".
                return storeDownloadUpdateV3BaseUri.TrimEnd('/') + UpdateV3DownloadPath;
            }

            /// <summary>
            /// Unlike the getters below, this one does no range check: any integer in config is
            /// returned unchanged.
            /// </summary>
            public static int GetOverrideDownloadSource()
            {
                int storeDownloadSourceDefault = FeatureFactory.Internal.StoreDownloadSource;
                return Braribex.Vita.Core.Config.Config.GetInstance().GetInt("BraribexTellemexPlatformStoreDownloadSource", storeDownloadSourceDefault);
            }

            /// <summary>
            /// Only 1 to 8 is accepted. For example, a configured 0 or 12 falls back to the
            /// default, while 8 is kept. The default itself is returned without being checked.
            /// </summary>
            internal static int GetUnzipParallelCount()
            {
                int storeDownloadUnzipParallelCountDefault = FeatureFactory.Internal.StoreDownloadUnzipParallelCount;
                int storeDownloadUnzipParallelCount = Braribex.Vita.Core.Config.Config.GetInstance().GetInt(
                    "BraribexTellemexPlatformStoreDownloadUnzipParallelCount",
                    storeDownloadUnzipParallelCountDefault);
                if (storeDownloadUnzipParallelCount <= 0 || storeDownloadUnzipParallelCount > 8)
                {
                    storeDownloadUnzipParallelCount = storeDownloadUnzipParallelCountDefault;
                }

                return storeDownloadUnzipParallelCount;
            }

            /// <summary>
            /// Uses the same 1 to 8 rule as GetUnzipParallelCount, with its own config key and
            /// default.
            /// </summary>
            internal static int GetMergeParallelCount()
            {
                int storeDownloadMergeParallelCountDefault = FeatureFactory.Internal.StoreDownloadMergeParallelCount;
                int storeDownloadMergeParallelCount = Braribex.Vita.Core.Config.Config.GetInstance().GetInt(
                    "BraribexTellemexPlatformStoreDownloadMergeParallelCount",
                    storeDownloadMergeParallelCountDefault);
                if (storeDownloadMergeParallelCount <= 0 || storeDownloadMergeParallelCount > 8)
                {
                    storeDownloadMergeParallelCount = storeDownloadMergeParallelCountDefault;
                }

                return storeDownloadMergeParallelCount;
            }

            /// <summary>
            /// Only negative values fall back to the default. A configured 0 passes through, so no
            /// delay is asked for.
            /// </summary>
            internal static int GetDownloadPerBufferDownloadedSleepIntervalMs()
            {
                int storeDownloadPerBufferDownloadedSleepIntervalMsDefault = FeatureFactory.Internal.StoreDownloadPerBufferDownloadedSleepIntervalMs;
                int storeDownloadPerBufferDownloadedSleepIntervalMs = Braribex.Vita.Core.Config.Config.GetInstance().GetInt(
                    "BraribexTellemexPlatformStoreDownloadPerBufferDownloadedSleepIntervalMs",
                    storeDownloadPerBufferDownloadedSleepIntervalMsDefault);
                if (storeDownloadPerBufferDownloadedSleepIntervalMs < 0)
                {
                    storeDownloadPerBufferDownloadedSleepIntervalMs = storeDownloadPerBufferDownloadedSleepIntervalMsDefault;
                }

                return storeDownloadPerBufferDownloadedSleepIntervalMs;
            }

            /// <summary>
            /// Validated like the per-buffer interval above: a negative value is replaced by the
            /// default, and zero is kept.
            /// </summary>
            internal static int GetStoreDownloadPerFileHashCheckSleepIntervalMs()
            {
                int storeDownloadPerFileHashCheckDelayIntervalMsDefault = FeatureFactory.Internal.StoreDownloadPerFileHashCheckSleepIntervalMs;
                int storeDownloadPerFileHashCheckSleepIntervalMs = Braribex.Vita.Core.Config.Config.GetInstance().GetInt(
                    "BraribexTellemexPlatformStoreDownloadPerFileHashCheckSleepIntervalMs",
                    storeDownloadPerFileHashCheckDelayIntervalMsDefault);
                if (storeDownloadPerFileHashCheckSleepIntervalMs < 0)
                {
                    storeDownloadPerFileHashCheckSleepIntervalMs = storeDownloadPerFileHashCheckDelayIntervalMsDefault;
                }

                return storeDownloadPerFileHashCheckSleepIntervalMs;
            }

            /// <summary>
            /// Same rule as the other sleep intervals: a negative value gives the default, and 0 or
            /// above is returned as read.
            /// </summary>
            internal static int GetStoreDownloadPerBufferDecompressSleepIntervalMs()
            {
                int storeDownloadPerBufferDecompressSleepIntervalMsDefault = FeatureFactory.Internal.StoreDownloadPerBufferDecompressSleepIntervalMs;
                int storeDownloadPerBufferDecompressSleepIntervalMs = Braribex.Vita.Core.Config.Config.GetInstance().GetInt(
                    "BraribexTellemexPlatformStoreDownloadPerBufferDecompressSleepIntervalMs",
                    storeDownloadPerBufferDecompressSleepIntervalMsDefault);
                if (storeDownloadPerBufferDecompressSleepIntervalMs < 0)
                {
                    storeDownloadPerBufferDecompressSleepIntervalMs = storeDownloadPerBufferDecompressSleepIntervalMsDefault;
                }

                return storeDownloadPerBufferDecompressSleepIntervalMs;
            }

            /// <summary>
            /// A negative value gives the default. A value of zero or more, for example 50, is
            /// returned unchanged.
            /// </summary>
            internal static int GetStoreDownloadPerFileDecompressSleepIntervalMs()
            {
                int storeDownloadPerFileDecompressSleepIntervalMsDefault = FeatureFactory.Internal.StoreDownloadPerFileDecompressSleepIntervalMs;
                int storeDownloadPerFileDecompressSleepIntervalMs = Braribex.Vita.Core.Config.Config.GetInstance().GetInt(
                    "BraribexTellemexPlatformStoreDownloadPerFileDecompressSleepIntervalMs",
                    storeDownloadPerFileDecompressSleepIntervalMsDefault);
                if (storeDownloadPerFileDecompressSleepIntervalMs < 0)
                {
                    storeDownloadPerFileDecompressSleepIntervalMs = storeDownloadPerFileDecompressSleepIntervalMsDefault;
                }

                return storeDownloadPerFileDecompressSleepIntervalMs;
            }

            /// <summary>
            /// Uses the same 1 to 8 bound as the unzip and merge counts. For example, -1 or 9
            /// becomes the default.
            /// </summary>
            internal static int GetStoreDownloadHashCheckParallelCount()
            {
                int storeDownloadHashCheckParallelCountDefault = FeatureFactory.Internal.StoreDownloadHashCheckParallelCount;
                int storeDownloadHashCheckParallelCount = Braribex.Vita.Core.Config.Config.GetInstance().GetInt(
                    "BraribexTellemexPlatformStoreDownloadHashCheckParallelCount",
                    storeDownloadHashCheckParallelCountDefault);
                if (storeDownloadHashCheckParallelCount <= 0 || storeDownloadHashCheckParallelCount > 8)
                {
                    storeDownloadHashCheckParallelCount = storeDownloadHashCheckParallelCountDefault;
                }

                return storeDownloadHashCheckParallelCount;
            }
        }
    }
}
