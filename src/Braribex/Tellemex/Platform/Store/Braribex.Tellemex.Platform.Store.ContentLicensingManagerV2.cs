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
    internal abstract class ContentLicensingManagerV2
    {
        /// <summary>
        ///     Load list of content licensing list asynchronously
        /// </summary>
        /// <returns>
        ///     Task (A list of <see cref="ContentLicensingInfo" />)
        /// </returns>
        public System.Threading.Tasks.Task<List<ContentLicensingInfo>> LoadContentLicensingListAsync()
        {
            // Defaults to a full sync; use the SyncType overload to read from cache.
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
            // Starts empty so a throwing override gives an empty list instead of an exception.
            var result = new List<ContentLicensingInfo>();

            try
            {
                // ConfigureAwait(false) means the remainder of this method does not need the
                // captured WPF dispatcher context to resume.
                result = await OnLoadContentLicensingListAsync(
                    syncType: syncType
                ).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown; a failed load and an account with no
                // licences look the same to the caller.
                Logger.GetInstance(
                    loggableClass: typeof(ContentLicensingManagerV2)
                ).Error(
                    msg: e.ToString(),
                    method: "LoadContentLicensingListAsync"
                );
            }

            // A null from the override is turned into an empty list too, so the result is never
            // null.
            return result ?? new List<ContentLicensingInfo>();
        }

        /// <summary>
        ///     Set content visibility asynchronously
        /// </summary>
        /// <returns>
        ///     Task (If <c>true</c> indicates success, otherwise indicates failure)
        /// </returns>
        /// <param name="contentLicensingInfo">
        ///     A <see cref="ContentLicensingInfo" />
        /// </param>
        /// <param name="visibility">
        ///     A <see cref="Visibility" />
        /// </param>
        public async System.Threading.Tasks.Task<bool> SetContentVisibilityAsync(ContentLicensingInfo contentLicensingInfo,
            Visibility visibility)
        {
            // A null info returns false without logging and without calling the override.
            if (contentLicensingInfo == null)
            {
                return false;
            }

            // Only AppId is forwarded; the other fields of the info are not used. An info whose
            // AppId was never set has a null AppId and is rejected by the next overload.
            return await SetContentVisibilityAsync(
                appId: contentLicensingInfo.AppId,
                visibility: visibility
            ).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        ///     Set content visibility asynchronously
        /// </summary>
        /// <returns>
        ///     Task (If <c>true</c> indicates success, otherwise indicates failure)
        /// </returns>
        /// <param name="appId">
        ///     A content ID
        /// </param>
        /// <param name="visibility">
        ///     A <see cref="Visibility" />
        /// </param>
        public async System.Threading.Tasks.Task<bool> SetContentVisibilityAsync(string appId, Visibility visibility)
        {
            // Blank ids fail fast here, so overrides only ever receive a non-blank appId.
            if (string.IsNullOrWhiteSpace(value: appId))
            {
                return false;
            }

            // false is the result both for a throwing override and for one that reports failure;
            // the caller cannot tell them apart.
            var result = false;

            try
            {
                result = await OnSetContentVisibilityAsync(
                    appId: appId,
                    visibility: visibility
                ).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(
                    loggableClass: typeof(ContentLicensingManagerV2)
                ).Error(
                    msg: e.ToString(),
                    method: "SetContentVisibilityAsync"
                );
            }

            return result;
        }

        /// <summary>
        ///     Load list of content licensing list synchronously
        /// </summary>
        /// <returns>
        ///     A list of <see cref="ContentLicensingInfo" />
        /// </returns>
        public List<ContentLicensingInfo> LoadContentLicensingList()
        {
            // Full sync by default, matching the async overload.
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
            // Synchronous twin of the async load: preset empty, failures logged, null mapped to
            // empty.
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
                    loggableClass: typeof(ContentLicensingManagerV2)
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
        public ContentLicensingManagerV2 SetAccount(Account account)
        {
            // A null account returns this unchanged, and the override is not called.
            if (account == null)
            {
                return this;
            }

            var result = this;

            try
            {
                // Callers get whatever the override returns, so chained calls should use the
                // returned reference. On an exception this instance is returned.
                result = OnSetAccount(
                    account: account
                );
            }
            catch (Exception e)
            {
                Logger.GetInstance(
                    loggableClass: typeof(ContentLicensingManagerV2)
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
        public ContentLicensingManagerV2 SetAccount(string accountId, string accountToken)
        {
            // Both id and token must be non-blank; otherwise the call does nothing and logs
            // nothing.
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
                    loggableClass: typeof(ContentLicensingManagerV2)
                ).Error(
                    msg: e.ToString(),
                    method: "SetAccount"
                );
            }

            return result;
        }

        /// <summary>
        ///     Set content visibility
        /// </summary>
        /// <returns>
        ///     If <c>true</c> indicates success, otherwise indicates failure
        /// </returns>
        /// <param name="contentLicensingInfo">
        ///     A <see cref="ContentLicensingInfo" />
        /// </param>
        /// <param name="visibility">
        ///     A <see cref="Visibility" />
        /// </param>
        public bool SetContentVisibility(ContentLicensingInfo contentLicensingInfo, Visibility visibility)
        {
            // Mirrors the async overload: a null info gives false, otherwise only AppId is
            // forwarded.
            if (contentLicensingInfo == null)
            {
                return false;
            }

            return SetContentVisibility(
                appId: contentLicensingInfo.AppId,
                visibility: visibility
            );
        }

        /// <summary>
        ///     Set content visibility
        /// </summary>
        /// <returns>
        ///     If <c>true</c> indicates success, otherwise indicates failure
        /// </returns>
        /// <param name="appId">
        ///     A content ID
        /// </param>
        /// <param name="visibility">
        ///     A <see cref="Visibility" />
        /// </param>
        public bool SetContentVisibility(string appId, Visibility visibility)
        {
            // Blank ids return false before the override runs.
            if (string.IsNullOrWhiteSpace(value: appId))
            {
                return false;
            }

            // Stays false if the override throws, so such exceptions surface only in the log.
            var result = false;

            try
            {
                result = OnSetContentVisibility(
                    appId: appId,
                    visibility: visibility
                );
            }
            catch (Exception e)
            {
                Logger.GetInstance(
                    loggableClass: typeof(ContentLicensingManagerV2)
                ).Error(
                    msg: e.ToString(),
                    method: "SetContentVisibility"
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
        ///     Set content visibility
        /// </summary>
        /// <returns>
        ///     Task (If <c>true</c> indicates success, otherwise indicates failure)
        /// </returns>
        /// <param name="appId">
        ///     A content Id
        /// </param>
        /// <param name="visibility">
        ///     A <see cref="Visibility" />
        /// </param>
        protected abstract System.Threading.Tasks.Task<bool> OnSetContentVisibilityAsync(string appId, Visibility visibility);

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
        protected abstract ContentLicensingManagerV2 OnSetAccount(Account account);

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
        protected abstract ContentLicensingManagerV2 OnSetAccount(string accountId, string accountToken);

        /// <summary>
        ///     Set content visibility
        /// </summary>
        /// <returns>
        ///     If <c>true</c> indicates success, otherwise indicates failure
        /// </returns>
        /// <param name="appId">
        ///     A content Id
        /// </param>
        /// <param name="visibility">
        ///     A <see cref="Visibility" />
        /// </param>
        protected abstract bool OnSetContentVisibility(string appId, Visibility visibility);

        /// <summary>
        ///     Content licensing info class
        /// </summary>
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
                    // Blank values are ignored, so AppId cannot be reset to null or empty once
                    // set; it reads null until first set.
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
                    // AppBranch starts as string.Empty and blank input is ignored, so it never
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
                    // AppParent stays null until a non-blank value is given, and blank input does
                    // not clear it.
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
                    // Negative input is ignored, so -1 always means never set. Setting -1 or -200
                    // leaves -1; setting 0 stores 0.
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
            ///     Indicates if <c>true</c> this content is hidden in library, otherwise it is not
            /// </summary>
            public bool IsHidden { get; set; }

            /// <summary>
            ///     A type of licensing record
            /// </summary>
            public LicensingType Licensing
            {
                get => _licensing;
                set
                {
                    // Unknown is rejected, so a record starts as Unknown and cannot be set back to
                    // it after a known type.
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
                    // Same rule as the other times: only zero or positive values are stored.
                    if (value >= 0)
                    {
                        _ownershipEndTimeUtcInMilli = value;
                    }
                }
            }

            /// <summary>
            /// Defaults are null ids, an empty branch, -1 for each time and Unknown licensing.
            /// IsHidden has no filter and starts false.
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
            UseCache = 0,
            /// <summary>
            ///     Fully sync
            /// </summary>
            FullSync = 1
        }

        /// <summary>
        ///     Visibility type for content
        /// </summary>
        public enum Visibility
        {
            /// <summary>
            ///     Indicates content is visible in library
            /// </summary>
            Visible = 0,
            /// <summary>
            ///     Indicates content is hidden in library
            /// </summary>
            Hidden = 1
        }
    }
}
