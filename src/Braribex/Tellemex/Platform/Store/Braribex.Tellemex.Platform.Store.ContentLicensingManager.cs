using System;
using System.Collections.Generic;
using System.ComponentModel;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Identity;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    ///     Application user entitlement class
    /// </summary>
    [Obsolete(message: "This class is obsoleted. Please use ContentLicensingManagerV2")]
    internal abstract class ContentLicensingManager
    {
        /// <summary>
        ///     Load list of content licensing list asynchronously
        /// </summary>
        /// <returns>
        ///     Task (A list of <see cref="ContentLicensingInfo" />)
        /// </returns>
        public System.Threading.Tasks.Task<List<ContentLicensingInfo>> LoadContentLicensingListAsync()
        {
            // The parameterless overload always asks for a full sync, never the cache; pass
            // SyncType.UseCache explicitly to read cached data.
            return LoadContentLicensingListAsync(syncType: SyncType.FullSync);
        }

        /// <summary>
        ///     Load list of content licensing list asynchronously with specific sync type
        /// </summary>
        /// <returns>
        ///     Task (A list of <see cref="ContentLicensingInfo" />)
        /// </returns>
        /// <param name="syncType">
        ///     <see cref="SyncType"/>
        /// </param>
        public async System.Threading.Tasks.Task<List<ContentLicensingInfo>> LoadContentLicensingListAsync(SyncType syncType)
        {
            // Preset to an empty list so that a throwing override still yields an empty result
            // rather than an exception.
            var result = new List<ContentLicensingInfo>();

            try
            {
                // ConfigureAwait(false) means the rest of this method does not need the captured
                // WPF dispatcher context to resume.
                result = await OnLoadContentLicensingListAsync(
                    syncType: syncType
                ).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed; the caller sees the same empty list as for an
                // account with no licences.
                Logger.GetInstance(
                    loggableClass: typeof(ContentLicensingManager)
                ).Error(
                    msg: e.ToString(),
                    method: "LoadContentLicensingListAsync"
                );
            }

            // A null returned by the override is also mapped to an empty list, so this method
            // never returns null.
            return result ?? new List<ContentLicensingInfo>();
        }

        /// <summary>
        ///     Load list of content licensing list synchronously
        /// </summary>
        /// <returns>
        ///     A list of <see cref="ContentLicensingInfo" />
        /// </returns>
        public List<ContentLicensingInfo> LoadContentLicensingList()
        {
            return LoadContentLicensingList(syncType: SyncType.FullSync);
        }

        /// <summary>
        ///     Load list of content licensing list synchronously with specific sync type
        /// </summary>
        /// <returns>
        ///     A list of <see cref="ContentLicensingInfo" />
        /// </returns>
        /// <param name="syncType">
        ///     <see cref="SyncType"/>
        /// </param>
        public List<ContentLicensingInfo> LoadContentLicensingList(SyncType syncType)
        {
            // Same contract as the async path: preset empty, errors logged, never null.
            var result = new List<ContentLicensingInfo>();

            try
            {
                result = OnLoadContentLicensingList(
                    syncType: syncType
                );
            }
            catch (Exception e)
            {
                Logger.GetInstance(
                    loggableClass: typeof(ContentLicensingManager)
                ).Error(
                    msg: e.ToString(),
                    method: "LoadContentLicensingList"
                );
            }

            return result ?? new List<ContentLicensingInfo>();
        }

        /// <summary>
        ///     Set account
        /// </summary>
        /// <returns>
        ///     This instance
        /// </returns>
        /// <param name="account">
        ///     An account
        /// </param>
        public ContentLicensingManager SetAccount(Account account)
        {
            // A null account is a no-op: the override is not called and nothing is logged.
            if (account == null)
            {
                return this;
            }

            var result = this;

            try
            {
                // The override decides what is returned, so callers should keep the returned
                // reference. If it throws, this instance is returned unchanged.
                result = OnSetAccount(
                    account: account
                );
            }
            catch (Exception e)
            {
                Logger.GetInstance(
                    loggableClass: typeof(ContentLicensingManager)
                ).Error(
                    msg: e.ToString(),
                    method: "SetAccount"
                );
            }

            return result;
        }

        /// <summary>
        ///     Set account
        /// </summary>
        /// <returns>
        ///     This instance
        /// </returns>
        /// <param name="accountId">
        ///     An account Id
        /// </param>
        /// <param name="accountToken">
        ///     An account token
        /// </param>
        public ContentLicensingManager SetAccount(string accountId, string accountToken)
        {
            // Both values are required; if either is null, empty or whitespace, the account is
            // left as it was and the override is skipped.
            if (string.IsNullOrWhiteSpace(value: accountId) || string.IsNullOrWhiteSpace(value: accountToken))
            {
                return this;
            }

            var result = this;

            try
            {
                result = OnSetAccount(
                    accountId: accountId,
                    accountToken: accountToken
                );
            }
            catch (Exception e)
            {
                Logger.GetInstance(
                    loggableClass: typeof(ContentLicensingManager)
                ).Error(
                    msg: e.ToString(),
                    method: "SetAccount"
                );
            }

            return result;
        }

        /// <summary>
        ///     Load list of content licensing list asynchronously
        /// </summary>
        /// <returns>
        ///     Task (A list of <see cref="ContentLicensingInfo" />)
        /// </returns>
        /// <param name="syncType">
        ///     <see cref="SyncType"/>
        /// </param>
        protected abstract System.Threading.Tasks.Task<List<ContentLicensingInfo>> OnLoadContentLicensingListAsync(SyncType syncType);

        /// <summary>
        ///     Load list of content licensing synchronously
        /// </summary>
        /// <returns>
        ///     A list of <see cref="ContentLicensingInfo" />
        /// </returns>
        /// <param name="syncType">
        ///     <see cref="SyncType"/>
        /// </param>
        protected abstract List<ContentLicensingInfo> OnLoadContentLicensingList(SyncType syncType);

        /// <summary>
        ///     Set account
        /// </summary>
        /// <returns>
        ///     This instance
        /// </returns>
        /// <param name="account">
        ///     An account
        /// </param>
        protected abstract ContentLicensingManager OnSetAccount(Account account);

        /// <summary>
        ///     Set account
        /// </summary>
        /// <returns>
        ///     This instance
        /// </returns>
        /// <param name="accountId">
        ///     An account Id
        /// </param>
        /// <param name="accountToken">
        ///     An account token
        /// </param>
        protected abstract ContentLicensingManager OnSetAccount(string accountId, string accountToken);

        /// <summary>
        ///     Content licensing info class
        /// </summary>
        [Obsolete(message: "This class is obsoleted.")]
        public class ContentLicensingInfo
        {
            /// <summary>
            ///     (Required) The Id of application
            /// </summary>
            public string AppId
            {
                get => _appId;
                set
                {
                    // Null or whitespace is ignored rather than stored, so once AppId has a value
                    // it cannot be cleared; it reads null until first set.
                    if (!string.IsNullOrWhiteSpace(value: value))
                    {
                        _appId = value;
                    }
                }
            }

            /// <summary>
            ///     The branch of application
            /// </summary>
            public string AppBranch
            {
                get => _appBranch;
                set
                {
                    // Blank input is ignored, and AppBranch starts as string.Empty, so it never
                    // reads null.
                    if (!string.IsNullOrWhiteSpace(value: value))
                    {
                        _appBranch = value;
                    }
                }
            }

            /// <summary>
            ///     The parent's Id of application
            /// </summary>
            public string AppParent
            {
                get => _appParent;
                set
                {
                    if (!string.IsNullOrWhiteSpace(value: value))
                    {
                        _appParent = value;
                    }
                }
            }

            /// <summary>
            ///     The instance time of permanent licensing record (in UTC timezone with milliseconds)
            /// </summary>
            public long CreatedTimeUtcInMilli
            {
                get => _createdTimeUtcInMilli;
                set
                {
                    // Negative values are ignored, so -1 can only be the initial value and marks a
                    // time that was never set. Setting -5 leaves it at -1; setting 0 stores 0.
                    if (value >= 0)
                    {
                        _createdTimeUtcInMilli = value;
                    }
                }
            }

            /// <summary>
            ///     The expiry time of temporary licensing record (in UTC timezone with milliseconds)
            /// </summary>
            public long ExpiryTimeUtcInMilli
            {
                get => _expiryTimeUtcInMilli;
                set
                {
                    if (value >= 0)
                    {
                        _expiryTimeUtcInMilli = value;
                    }
                }
            }

            /// <summary>
            ///     A type of licensing record
            /// </summary>
            public LicensingType Licensing
            {
                get => _licensing;
                set
                {
                    // Unknown is ignored, so Licensing starts as Unknown (the default 0) and, once
                    // given a known type, can never return to Unknown.
                    if (value != LicensingType.Unknown)
                    {
                        _licensing = value;
                    }
                }
            }

            /// <summary>
            ///     The end time of ownership record (in UTC timezone with milliseconds)
            /// </summary>
            public long OwnershipEndTimeUtcInMilli
            {
                get => _ownershipEndTimeUtcInMilli;
                set
                {
                    if (value >= 0)
                    {
                        _ownershipEndTimeUtcInMilli = value;
                    }
                }
            }

            /// <summary>
            /// AppId and AppParent default to null while AppBranch defaults to empty; the three
            /// times default to -1 as their unset marker.
            /// </summary>
            private string _appId;
            private string _appBranch = string.Empty;
            private string _appParent;
            private long _createdTimeUtcInMilli = -1;
            private long _expiryTimeUtcInMilli = -1;
            private LicensingType _licensing;
            private long _ownershipEndTimeUtcInMilli = -1;
        }

        /// <summary>
        ///     Licensing type in Tellemex
        /// </summary>
        public enum LicensingType
        {
            /// <summary>
            ///     Unknown
            /// </summary>
            [Description(description: "unknown")]
            Unknown = 0,

            /// <summary>
            ///     User with one-time purchase
            /// </summary>
            [Description(description: "otpu")]
            OneTimePurchaseUser = 1,

            /// <summary>
            ///     User with recurring subscription
            /// </summary>
            [Description(description: "rsu")]
            RecurringSubscriptionUser = 2,

            /// <summary>
            ///     User with beta testing
            /// </summary>
            [Description(description: "btu")]
            BetaTestingUser = 3
        }

        /// <summary>
        ///     Synchronization type
        /// </summary>
        public enum SyncType
        {
            /// <summary>
            ///     Use cache
            /// </summary>
            UseCache,
            /// <summary>
            ///     Fully sync
            /// </summary>
            FullSync
        }
    }
}
