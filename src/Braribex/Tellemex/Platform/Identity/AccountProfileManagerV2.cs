/*
 * Gives callers account-profile and public-id lookups, plus account switching, that never throw.
 * Each public method forwards to a protected abstract hook. If the hook throws, the method logs
 * the exception and returns a fallback: a freshly built result for lookups, or the current
 * instance for SetAccount. The overloads without arguments pass SyncType.UseCache. The
 * account-less lookups can only return hook output or an empty result, so callers must inspect
 * Status and the payload instead of relying on exceptions.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Braribex.Vita.Core.Log;

// ReSharper disable InconsistentNaming

namespace Braribex.Tellemex.Platform.Identity
{
    internal abstract class AccountProfileManagerV2 : ServiceManagerFactory.IIdentifiable
    {
        /// <summary>
        /// CheckedTimeInMilli, Profile and Status are filled only by the subclass hook. When the
        /// hook throws, the wrapper hands back an instance whose three properties are still at
        /// their defaults, so Profile is null.
        /// </summary>
        public class GetAccountProfileResult
        {
            public long CheckedTimeInMilli { get; set; }
            public AccountProfileInfo Profile { get; set; }
            public ServiceManagerFactory.ResultStatus Status { get; set; }
        }

        /// <summary>
        /// Holds the same three-part shape as GetAccountProfileResult. On a failed hook, PublicId
        /// stays null and CheckedTimeInMilli stays 0.
        /// </summary>
        public class GetPublicIdResult
        {
            public long CheckedTimeInMilli { get; set; }
            public string PublicId { get; set; }
            public ServiceManagerFactory.ResultStatus Status { get; set; }
        }

        /// <summary>
        /// Subclasses do the real lookup here. The public wrappers catch anything these hooks
        /// throw, so an implementation can let errors propagate.
        /// </summary>
        protected abstract Task<GetAccountProfileResult> OnGetAccountProfileAsync(
            ServiceManagerFactory.SyncType syncType);

        protected abstract Task<GetPublicIdResult> OnGetPublicIdAsync(
            ServiceManagerFactory.SyncType syncType);

        protected abstract GetAccountProfileResult OnGetAccountProfile(
            ServiceManagerFactory.SyncType syncType);

        protected abstract GetPublicIdResult OnGetPublicId(
            ServiceManagerFactory.SyncType syncType);

        /// <summary>
        /// The returned manager is passed straight back to the caller of SetAccount. A subclass may
        /// return itself or a different instance bound to the new account.
        /// </summary>
        protected abstract AccountProfileManagerV2 OnSetAccount(Account account);
        protected abstract AccountProfileManagerV2 OnSetAccount(string accountId, string accountToken);

        /// <summary>
        /// Uses the cached path by default. Pass a SyncType explicitly to choose another sync mode.
        /// </summary>
        public Task<GetAccountProfileResult> GetAccountProfileAsync()
        {
            return GetAccountProfileAsync(ServiceManagerFactory.SyncType.UseCache);
        }

        public async Task<GetAccountProfileResult> GetAccountProfileAsync(
            ServiceManagerFactory.SyncType syncType)
        {
            // This empty result is what the caller gets if the hook throws. If the hook itself
            // returns null, that null is passed through unchanged.
            var result = new GetAccountProfileResult();
            try
            {
                // ConfigureAwait(false) lets the continuation run on any thread, because nothing
                // after the await needs the caller's context.
                result = await OnGetAccountProfileAsync(syncType).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Logs the full exception text, including the stack trace, tagged with the public
                // method name so the failing entry point can be told apart.
                Logger.GetInstance(typeof(AccountProfileManagerV2))
                    .Error(e.ToString(), "GetAccountProfileAsync");
            }

            return result;
        }

        public Task<GetPublicIdResult> GetPublicIdAsync()
        {
            return GetPublicIdAsync(ServiceManagerFactory.SyncType.UseCache);
        }

        public async Task<GetPublicIdResult> GetPublicIdAsync(
            ServiceManagerFactory.SyncType syncType)
        {
            // Acts as the fallback returned when OnGetPublicIdAsync throws: PublicId null,
            // CheckedTimeInMilli 0.
            var result = new GetPublicIdResult();
            try
            {
                result = await OnGetPublicIdAsync(syncType).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountProfileManagerV2))
                    .Error(e.ToString(), "GetPublicIdAsync");
            }

            return result;
        }

        public GetAccountProfileResult GetAccountProfile()
        {
            return GetAccountProfile(ServiceManagerFactory.SyncType.UseCache);
        }

        public GetAccountProfileResult GetAccountProfile(ServiceManagerFactory.SyncType syncType)
        {
            // Synchronous twin of GetAccountProfileAsync, with the same fallback rule and the same
            // null pass-through.
            var result = new GetAccountProfileResult();

            try
            {
                result = OnGetAccountProfile(syncType);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountProfileManagerV2))
                    .Error(e.ToString(), "GetAccountProfile");
            }

            return result;
        }

        public GetPublicIdResult GetPublicId()
        {
            return GetPublicId(ServiceManagerFactory.SyncType.UseCache);
        }

        public GetPublicIdResult GetPublicId(ServiceManagerFactory.SyncType syncType)
        {
            // Fallback result for a throwing OnGetPublicId, identical in shape to the async path.
            var result = new GetPublicIdResult();

            try
            {
                result = OnGetPublicId(syncType);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountProfileManagerV2))
                    .Error(e.ToString(), "GetPublicId");
            }

            return result;
        }

        public ServiceManagerFactory.IIdentifiable SetAccount(Account account)
        {
            // A null account skips the hook entirely and leaves the current binding in place.
            if (account == null) return this;

            // Typed as the interface so it can hold either this or the hook's return value. It
            // stays this if the hook throws.
            var result = (ServiceManagerFactory.IIdentifiable) this;
            try
            {
                result = OnSetAccount(account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountProfileManagerV2))
                    .Error(e.ToString(), "SetAccount");
            }

            return result;
        }

        public ServiceManagerFactory.IIdentifiable SetAccount(string accountId, string accountToken)
        {
            // If either part is null, empty or whitespace, nothing changes. For example,
            // SetAccount("abc", " ") returns this without calling the hook.
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken))
                return this;

            var result = (ServiceManagerFactory.IIdentifiable) this;
            try
            {
                result = OnSetAccount(accountId, accountToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountProfileManagerV2))
                    .Error(e.ToString(), "SetAccount");
            }

            return result;
        }

        /// <summary>
        /// Each property is an enum whose zero value is Unknown, so an unset setting reads as
        /// Unknown rather than as a real choice.
        /// </summary>
        public class AccountPrivacyInfo
        {
            public RequestPrivacyType RequestFriend { get; set; }

            public RequestPrivacyType RequestWatchParty { get; set; }

            public ProfilePrivacyType ViewFirstName { get; set; }

            public ProfilePrivacyType ViewImage { get; set; }
        }

        public class AccountProfileInfo
        {
            public string AccountEmail { get; set; }

            public string AccountPhoneNumber { get; set; }

            public ProviderType AccountProvider { get; set; }

            public bool AllowCollectUserData { get; set; }

            public string ContactEmailAddress { get; set; }

            /// <summary>
            /// Stored in seconds as an int, unlike the millisecond long fields used on the result
            /// types.
            /// </summary>
            public int CreateTimeUtcInSec { get; set; }

            public bool DefaultOptIn { get; set; }

            public string FirstName { get; set; }

            public string Id { get; set; }

            public bool IsVerified { get; set; }

            public string LanguageCode { get; set; }

            public string LastName { get; set; }

            public string Location { get; set; }

            public string PublicName { get; set; }

            /// <summary>
            /// Privacy and ProfilePicture start as empty objects, so a new instance has both
            /// non-null unless a caller assigns null.
            /// </summary>
            public AccountPrivacyInfo Privacy { get; set; } = new AccountPrivacyInfo();

            public AccountProfilePictureInfo ProfilePicture { get; set; } =
                new AccountProfilePictureInfo();

            public string RegionId { get; set; }

            public string UserName { get; set; }
        }

        public class AccountProfilePictureInfo
        {
            public int Height { get; set; }

            public ProviderType Provider { get; set; }

            public Uri Url { get; set; }

            public int Width { get; set; }
        }

        /// <summary>
        /// Every member carries a lowercase Description text. Unknown is 0, so an unset field holds
        /// Unknown.
        /// </summary>
        public enum ProfilePrivacyType
        {
            [Description("unknown")] Unknown = 0, //default
            [Description("everyone")] Everyone = 1,
            [Description("only_me")] OnlyMe = 2
        }

        public enum ProviderType
        {
            [Description("unknown")] Unknown = 0, //default
            [Description("braribex")] Braribex = 1,
            [Description("facebook")] Facebook = 2,
            [Description("google")] Google = 3,
            [Description("weibo")] Weibo = 4,
            [Description("qq")] Qq = 5,
            [Description("steam")] Steam = 6
        }

        public enum RequestPrivacyType
        {
            [Description("unknown")] Unknown = 0, //default
            [Description("everyone")] Everyone = 1,
            [Description("no_one")] NoOne = 2,
            [Description("friend")] Friend = 3
        }
    }
}
