using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;
using Braribex.Vita.Core.Log;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Offers the same public wrappers as ContentRevisionManager, but this class keeps no cached
    /// list. Its info records carry licensing, platform, size and time limits.
    /// </summary>
    internal abstract class ContentRevisionManagerV2
    {
        /// <summary>
        /// Content revision information class
        /// </summary>
        public class ContentRevisionInfo
        {
            /// <summary>
            /// Setters ignore invalid input and keep the earlier value. The -1 defaults mark a time
            /// or limit that was never set: those setters accept only 0 or more, so -1 can never be
            /// stored later. AppSize starts at 0, which is also a valid size, so it cannot tell
            /// unset from empty.
            /// </summary>
            private string _appId;
            private string _appBranch = string.Empty;
            private string _appParent;
            private long _appSize;
            private long _appVersion;
            private long _createdTimeUtcInMilli = -1L;
            private long _expiryTimeUtcInMilli = -1L;
            private int _maxPathLength = -1;
            private long _maxSingleFileSize = -1L;
            private LicensingType _licensing;
            private PlatformType _platform;

            /// <value>The content revision information's application id</value>
            public string AppId
            {
                set
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _appId = value;
                    }
                }
                get { return _appId; }
            }

            /// <value>The content revision information's application branch</value>
            public string AppBranch
            {
                set
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _appBranch = value;
                    }
                }
                get { return _appBranch; }
            }

            /// <value>The content revision information's application parent</value>
            public string AppParent
            {
                set
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _appParent = value;
                    }
                }
                get { return _appParent; }
            }

            /// <value>The content revision information's application size</value>
            public long AppSize
            {
                set
                {
                    if (value >= 0)
                    {
                        _appSize = value;
                    }
                }
                get { return _appSize; }
            }

            /// <value>The content revision information's max path length</value>
            public int MaxPathLength
            {
                set
                {
                    if (value >= 0)
                    {
                        _maxPathLength = value;
                    }
                }
                get { return _maxPathLength; }
            }

            /// <value>The content revision information's application version</value>
            public long AppVersion
            {
                set
                {
                    // 0 and negatives are ignored, so an AppVersion of 0 means no version was set.
                    if (value > 0)
                    {
                        _appVersion = value;
                    }
                }
                get { return _appVersion; }
            }

            /// <value>The content revision information's created time in UTC (in milli)</value>
            public long CreatedTimeUtcInMilli
            {
                set
                {
                    if (value >= 0)
                    {
                        _createdTimeUtcInMilli = value;
                    }
                }
                get { return _createdTimeUtcInMilli; }
            }

            /// <value>The content revision information's expiration time in UTC (in milli)</value>
            public long ExpiryTimeUtcInMilli
            {
                set
                {
                    if (value >= 0)
                    {
                        _expiryTimeUtcInMilli = value;
                    }
                }
                get { return _expiryTimeUtcInMilli; }
            }

            /// <value>The content revision information's licensing of LicensingType</value>
            public LicensingType Licensing
            {
                set
                {
                    // Unknown is ignored here and is also the field's default, so Licensing reads
                    // Unknown only when it was never set to anything else.
                    if (LicensingType.Unknown != value)
                    {
                        _licensing = value;
                    }
                }
                get { return _licensing; }
            }

            /// <value>The content revision information's max single file size</value>
            public long MaxSingleFileSize
            {
                set
                {
                    if (value >= 0)
                    {
                        _maxSingleFileSize = value;
                    }
                }
                get { return _maxSingleFileSize; }
            }

            /// <value>The content revision information's platform of PlatformType</value>
            public PlatformType Platform
            {
                set
                {
                    // Same rule as Licensing: Unknown here means the platform was never set.
                    if (PlatformType.Unknown != value)
                    {
                        _platform = value;
                    }
                }
                get { return _platform; }
            }

            /// <value>The content revision information's revoked</value>
            public bool Revoked { set; get; }
        }

        /// <summary>
        /// Application licensing type.
        /// </summary>
        public enum LicensingType
        {
            /// <summary>
            /// The enum order fixes the numeric values. Unknown must stay first, because 0 is what
            /// an unset _licensing field holds.
            /// </summary>
            [Description("unknown")]
            Unknown,
            [Description("otpu")]
            OneTimePurchaseUser,
            [Description("rsu")]
            RecurringSubscriptionUser,
            [Description("btu")]
            BetaTestingUser,
        }

        /// <summary>
        /// Application platform type.
        /// </summary>
        public enum PlatformType
        {
            /// <summary>
            /// Unknown must stay first, because 0 is what an unset _platform field holds.
            /// </summary>
            [Description("unk")]
            Unknown,
            [Description("win")]
            Windows,
        }

        /// <summary>
        /// Content revision sync type.
        /// </summary>
        public enum SyncType
        {
            /// <summary>
            /// UseCache is 0, so default(SyncType) means UseCache. The parameterless loaders pass
            /// DiffSync explicitly.
            /// </summary>
            UseCache,
            FullSync,
            DiffSync,
        }

        /// <summary>
        /// Load the list of content revision from cache or server in async.
        /// </summary>
        /// <returns>the list of content revision</returns>
        public Task<List<ContentRevisionInfo>> LoadContentRevisionListAsync()
        {
            return LoadContentRevisionListAsync(SyncType.DiffSync);
        }

        /// <summary>
        /// Load the list of content revision from cache or server of specified type in async.
        /// </summary>
        /// <param name="syncType">the type of content revision that you need</param>
        /// <returns>the list of content revision</returns>
        public async Task<List<ContentRevisionInfo>> LoadContentRevisionListAsync(SyncType syncType)
        {
            // Both null results and failures come back as an empty list. Only the log tells them
            // apart.
            var contentRevisionList = new List<ContentRevisionInfo>();
            try
            {
                // ConfigureAwait(false) lets the rest of this method run without returning to the
                // Windows Forms UI context.
                contentRevisionList = await OnLoadContentRevisionListAsync(syncType).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentRevisionManagerV2)).Error(e.ToString(), "LoadContentRevisionListAsync");
            }
            return contentRevisionList ?? new List<ContentRevisionInfo>();
        }

        #region open api

        /// <summary>
        /// Unlike ContentRevisionManager, this takes no initial list.
        /// </summary>
        protected ContentRevisionManagerV2()
        {
        }

        /// <summary>
        /// Load the list of content revision from cache or server.
        /// </summary>
        /// <returns>the list of content revision</returns>
        public List<ContentRevisionInfo> LoadContentRevisionList()
        {
            return LoadContentRevisionList(SyncType.DiffSync);
        }

        /// <summary>
        /// Load the list of content revision from cache or server of specified type.
        /// </summary>
        /// <param name="syncType">the type of content revision that you need</param>
        /// <returns>the list of content revision</returns>
        public List<ContentRevisionInfo> LoadContentRevisionList(SyncType syncType)
        {
            var contentRevisionList = new List<ContentRevisionInfo>();
            try
            {
                contentRevisionList = OnLoadContentRevisionList(syncType);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentRevisionManagerV2)).Error(e.ToString(), "LoadContentRevisionList");
            }
            return contentRevisionList ?? new List<ContentRevisionInfo>();
        }

        /// <summary>
        /// Set specified account.
        /// </summary>
        /// <param name="account">specified account</param>
        /// <returns>the specified instance of ContentRevisionManagerV2</returns>
        public ContentRevisionManagerV2 SetAccount(Account account)
        {
            // A null account returns this without calling OnSetAccount.
            if (null == account)
            {
                return this;
            }

            ContentRevisionManagerV2 instance = this;
            try
            {
                // The result of OnSetAccount, possibly another instance or null, is returned as
                // is. On an exception, this is returned.
                instance = OnSetAccount(account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentRevisionManagerV2)).Error(e.ToString(), "SetAccount");
            }
            return instance;
        }

        /// <summary>
        /// Set specified account.
        /// </summary>
        /// <param name="accountId">specified account id</param>
        /// <param name="accountToken">specified account token</param>
        /// <returns>the specified instance of ContentRevisionManagerV2</returns>
        public ContentRevisionManagerV2 SetAccount(string accountId, string accountToken)
        {
            // If either value is blank, OnSetAccount is skipped and this is returned unchanged.
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }

            ContentRevisionManagerV2 instance = this;
            try
            {
                instance = OnSetAccount(accountId, accountToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentRevisionManagerV2)).Error(e.ToString(), "SetAccount");
            }
            return instance;
        }

        #endregion

        #region abstract methods

        protected abstract Task<List<ContentRevisionInfo>> OnLoadContentRevisionListAsync(SyncType syncType);

        protected abstract List<ContentRevisionInfo> OnLoadContentRevisionList(SyncType syncType);

        protected abstract ContentRevisionManagerV2 OnSetAccount(Account account);

        protected abstract ContentRevisionManagerV2 OnSetAccount(string accountId, string accountToken);

        #endregion
    }
}
