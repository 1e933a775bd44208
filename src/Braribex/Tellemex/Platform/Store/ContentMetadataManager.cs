/*
 * Base for loading content metadata lists and configuring the loader through chained calls. Each
 * public method validates its argument, then either returns this or delegates to an abstract On...
 * hook. The Set methods return whatever manager the hook returns. The load and SetAccount wrappers
 * catch and log exceptions, while SetBranch and SetLocale let hook exceptions reach the caller.
 * Nested types describe device kinds, the sync mode, and ContentMetadataInfo entries compared by
 * Id alone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Globalization;

namespace Braribex.Tellemex.Platform.Store
{
    internal abstract class ContentMetadataManager
    {
        /// <summary>
        /// Without an argument the sync mode is DiffSync; UseCache must be requested explicitly.
        /// </summary>
        public Task<List<ContentMetadataInfo>> LoadContentMetadataListAsync() => LoadContentMetadataListAsync(SyncType.DiffSync);

        public async Task<List<ContentMetadataInfo>> LoadContentMetadataListAsync(SyncType syncType)
        {
            // Starts as an empty list, so a throwing hook yields an empty result rather than null;
            // a hook that itself returns null still passes null through.
            var contentMetadataInfoList = new List<ContentMetadataInfo>();

            try
            {
                contentMetadataInfoList = await OnLoadContentMetadataListAsync(syncType).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentMetadataManager)).Error(e.ToString(), "LoadContentMetadataListAsync");
            }

            return contentMetadataInfoList;
        }

        protected abstract Task<List<ContentMetadataInfo>> OnLoadContentMetadataListAsync(SyncType syncType);

        protected ContentMetadataManager(List<string> applicationIds)
        {
            // A null list becomes an empty one, so subclasses can enumerate ApplicationIds without
            // a null check.
            ApplicationIds = applicationIds ?? new List<string>();
        }

        public ContentMetadataManager SetAccount(Braribex.Tellemex.Platform.Identity.Account account)
        {
            // A null account skips the hook and keeps the current manager.
            if (account == null)
            {
                return this;
            }

            var cmm = this;

            try
            {
                // The hook may return a different manager; if it throws, the original instance is
                // returned.
                cmm = OnSetAccount(account);
            }
            catch (Exception e)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentMetadataManager)).Error(e.ToString(), "SetAccount");
            }

            return cmm;
        }

        public ContentMetadataManager SetAccount(string accountId, string accountToken)
        {
            // Only the id is checked, so a null or blank token still reaches OnSetAccount.
            if (string.IsNullOrWhiteSpace(accountId))
            {
                return this;
            }

            var cmm = this;

            try
            {
                cmm = OnSetAccount(accountId, accountToken);
            }
            catch (Exception e)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentMetadataManager)).Error(e.ToString(), "SetAccount");
            }

            return cmm;
        }

        public ContentMetadataManager SetBranch(string branch)
        {
            // Blank branches are normalized to an empty string and still passed to the hook,
            // whereas SetLocale skips its hook for blank input.
            if (string.IsNullOrWhiteSpace(branch))
                return OnSetBranch("");

            return OnSetBranch(branch);
        }

        public ContentMetadataManager SetLocale(string iso639Locale)
        {
            if (string.IsNullOrWhiteSpace(iso639Locale))
            {
                return this;
            }

            // There is no try/catch here, so exceptions from OnSetLocale reach the caller.
            return OnSetLocale(iso639Locale);
        }

        public List<ContentMetadataInfo> LoadContentMetadataList() => LoadContentMetadataList(SyncType.DiffSync);

        public List<ContentMetadataInfo> LoadContentMetadataList(SyncType syncType)
        {
            var contentMetadataInfoList = new List<ContentMetadataInfo>();

            try
            {
                contentMetadataInfoList = OnLoadContentMetadataList(syncType);
            }
            catch (Exception e)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentMetadataManager)).Error(e.ToString(), "LoadContentMetadataList");
            }

            return contentMetadataInfoList;
        }

        protected abstract List<ContentMetadataInfo> OnLoadContentMetadataList(SyncType syncType);

        protected abstract ContentMetadataManager OnSetAccount(Braribex.Tellemex.Platform.Identity.Account account);

        protected abstract ContentMetadataManager OnSetAccount(string accountId, string accountToken);

        protected abstract ContentMetadataManager OnSetBranch(string branch);
        protected abstract ContentMetadataManager OnSetLocale(string iso639);
        /// <summary>
        /// Assigned in the constructor from a list that is never null.
        /// </summary>
        protected List<string> ApplicationIds;

        /// <summary>
        /// Each member carries a lowercase Description string; nothing in this class reads those
        /// attributes.
        /// </summary>
        public enum DeviceType
        {
            [Description("unknown")]
            Unknown = 0,

            [Description("vive")]
            BraribexVive = 1,

            [Description("vivepro")]
            BraribexVivePro = 2,

            [Description("oculus_rift")]
            OculusRift = 3,

            [Description("viveproeye")]
            BraribexViveProEye = 4,

            [Description("windows_mixed_reality")]
            WindowsMixedReality = 5,

            [Description("vive_cosmos")]
            BraribexViveCosmos = 6,

            [Description("valve_index")]
            ValveIndex = 7
        }

        public enum SyncType
        {
            UseCache = 0,
            DiffSync = 1
        }

        /// <summary>
        /// Equality and hashing use only Id, so two entries with the same Id but different titles
        /// or images count as duplicates in a HashSet or Distinct.
        /// </summary>
        public class ContentMetadataInfo
        {
            public const string DefaultAuthor = "[UNKNOWN AUTHOR]";
            public const string DefaultTitle = "[UNKNOWN TITLE]";

            public string Id { get; }
            /// <summary>
            /// Author and Title start as MultilingualItem values built from the placeholder
            /// constants; ImageUri and ImageUriMap start from null.
            /// </summary>
            public MultilingualItem<string> Author { get; set; } = new MultilingualItem<string>(DefaultAuthor);
            public MultilingualItem<Uri> ImageUri { get; set; } = new MultilingualItem<Uri>(null);
            public List<DeviceType> SupportedDeviceTypes { get; set; } = new List<DeviceType>();
            public MultilingualItem<string> Title { get; set; } = new MultilingualItem<string>(DefaultTitle);
            public MultilingualItem<Dictionary<string, Uri>> ImageUriMap { get; set; } = new MultilingualItem<Dictionary<string, Uri>>(null);

            public ContentMetadataInfo(string id)
            {
                Id = id;
            }

            protected bool Equals(ContentMetadataInfo other)
            {
                return string.Equals(Id, other.Id);
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj))
                {
                    return false;
                }

                if (ReferenceEquals(this, obj))
                {
                    return true;
                }

                // The exact runtime type must match, so a subclass instance never equals a base
                // ContentMetadataInfo with the same Id.
                if (obj.GetType() != this.GetType())
                {
                    return false;
                }

                return Equals((ContentMetadataInfo)obj);
            }

            public override int GetHashCode()
            {
                // A null Id hashes to 0, consistent with string.Equals treating two null Ids as
                // equal.
                return Id?.GetHashCode() ?? 0;
            }
        }
    }
}
