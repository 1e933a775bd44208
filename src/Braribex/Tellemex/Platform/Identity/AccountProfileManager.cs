/*
 * Defines the contract for reading an account's profile and for switching the account a manager
 * works on. It also holds AccountProfileManagerFactory, which caches and hands out the factories
 * that create such managers. Each public AccountProfileManager method calls its abstract On
 * counterpart inside a try block and logs any exception instead of throwing; it then returns null,
 * or the current manager for SetAccount. AccountProfile turns a JsonObject into read-only typed
 * properties, mapping text onto the nested enums and decoding HTML entities in the name fields.
 * The factory keeps one static, lock-guarded dictionary keyed by type and account, and falls back
 * to DefaultAccountProfileManagerFactory when the requested type cannot be built.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Identity
{
    internal abstract class AccountProfileManager
    {
        /// <summary>
        /// Both parameterless profile overloads, this one and the synchronous one, pass
        /// SyncType.UseCache.
        /// </summary>
        public Task<AccountProfile> GetAccountProfileAsync()
        {
            return GetAccountProfileAsync(SyncType.UseCache);
        }

        /// <summary>
        /// ConfigureAwait(false) lets the rest run without resuming on the caller's captured
        /// context. An exception thrown directly and one carried by a faulted task are both caught
        /// here, logged, and give a null profile.
        /// </summary>
        public async Task<AccountProfile> GetAccountProfileAsync(SyncType syncType)
        {
            AccountProfile accountProfile = null;
            try
            {
                accountProfile = await OnGetAccountProfileAsync(syncType).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountProfileManager)).Error(e.ToString(), "GetAccountProfileAsync");
            }
            return accountProfile;
        }

        /// <summary>
        /// A null result means either that no id was returned or that a failure was logged; the
        /// caller cannot tell which.
        /// </summary>
        public async Task<string> GetPublicIdAsync()
        {
            string publicId = null;
            try
            {
                publicId = await OnGetPublicIdAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountProfileManager)).Error(e.ToString(), "GetPublicIdAsync");
            }
            return publicId;
        }

        public AccountProfile GetAccountProfile()
        {
            return GetAccountProfile(SyncType.UseCache);
        }

        /// <summary>
        /// Synchronous counterpart of the async overload, following the same catch, log and
        /// return-null rule.
        /// </summary>
        public AccountProfile GetAccountProfile(SyncType syncType)
        {
            AccountProfile accountProfile = null;
            try
            {
                accountProfile = OnGetAccountProfile(syncType);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountProfileManager)).Error(e.ToString(), "GetAccountProfile");
            }
            return accountProfile;
        }

        /// <summary>
        /// Gives null after logging when OnGetPublicId throws.
        /// </summary>
        public string GetPublicId()
        {
            string publicId = null;
            try
            {
                publicId = OnGetPublicId();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountProfileManager)).Error(e.ToString(), "GetPublicId");
            }
            return publicId;
        }

        /// <summary>
        /// A null account is ignored and this manager is returned. Otherwise the result is whatever
        /// OnSetAccount returns, which may be a different manager, so callers should keep the
        /// returned value. On an exception this manager is returned.
        /// </summary>
        public AccountProfileManager SetAccount(Account account)
        {
            if (account == null)
            {
                return this;
            }
            AccountProfileManager accountProfileManager = this;
            try
            {
                accountProfileManager = OnSetAccount(account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountProfileManager)).Error(e.ToString(), "SetAccount");
            }
            return accountProfileManager;
        }

        /// <summary>
        /// Both id and token must be non-blank: an id with an empty token returns this without
        /// calling OnSetAccount. The factories, by contrast, accept an empty token.
        /// </summary>
        public AccountProfileManager SetAccount(string accountId, string accountToken)
        {
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }
            AccountProfileManager accountProfileManager = this;
            try
            {
                accountProfileManager = OnSetAccount(accountId, accountToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountProfileManager)).Error(e.ToString(), "SetAccount");
            }
            return accountProfileManager;
        }

        protected abstract Task<AccountProfile> OnGetAccountProfileAsync(SyncType syncType);

        protected abstract Task<string> OnGetPublicIdAsync();

        protected abstract AccountProfile OnGetAccountProfile(SyncType syncType);

        protected abstract string OnGetPublicId();

        protected abstract AccountProfileManager OnSetAccount(Account account);

        protected abstract AccountProfileManager OnSetAccount(string accountId, string accountToken);

        /// <summary>
        /// ParseGender compares the profile's "gender" text with the GetDescription result of each
        /// value.
        /// </summary>
        public enum GenderType
        {
            [Description("other")]
            Other,

            [Description("male")]
            Male,

            [Description("female")]
            Female
        }

        /// <summary>
        /// ParseProvider checks every value except Unknown. The text "unknown" still maps to
        /// Unknown, through the final fallback.
        /// </summary>
        public enum ProviderType
        {
            [Description("unknown")]
            Unknown,

            [Description("braribex")]
            Braribex,

            [Description("facebook")]
            Facebook,

            [Description("google")]
            Google,

            [Description("weibo")]
            Weibo,

            [Description("qq")]
            Qq,

            [Description("steam")]
            Steam
        }

        /// <summary>
        /// The parameterless profile overloads pass UseCache; what each value does is decided by
        /// the subclass.
        /// </summary>
        public enum SyncType
        {
            UseCache,
            FullSync,
            Local
        }

        /// <summary>
        /// Parsed once, in the constructor. All properties have private setters, so a profile does
        /// not change after it is created. With a null JsonObject every property keeps its default:
        /// null, 0, false, or the first enum member (Other, Unknown).
        /// </summary>
        public class AccountProfile
        {
            /// <summary>
            /// Kept only so that ToString can return the raw JSON text.
            /// </summary>
            private readonly JsonObject _data;
            public string AccountEmail { get; private set; }

            public ProviderType AccountProvider { get; private set; }

            public bool AllowCollectUserData { get; private set; }

            public string ContactEmailAddress { get; private set; }

            /// <summary>
            /// Read from the "createTime" key.
            /// </summary>
            public int CreateTimeUtcInSec { get; private set; }

            public int DayOfBirth { get; private set; }

            public bool DefaultOptIn { get; private set; }

            public string DisplayName { get; private set; }

            public string FirstName { get; private set; }

            public GenderType Gender { get; private set; }

            public string Id { get; private set; }

            public bool IsVerified { get; private set; }

            public string LanguageCode { get; private set; }

            public string LastName { get; private set; }

            public string Location { get; private set; }

            public int MonthOfBirth { get; private set; }

            public int ProfilePictureHeight { get; private set; }

            public Uri ProfilePictureUri { get; private set; }

            public int ProfilePictureWidth { get; private set; }

            public string PublicName { get; private set; }

            public string RegionId { get; private set; }

            public bool SendEmailAboutOtherProducts { get; private set; }

            public bool SendEmailAboutViveProducts { get; private set; }

            public AccountProfile(JsonObject jsonObject)
            {
                _data = jsonObject;
                ParseData(_data);
            }

            private void ParseData(JsonObject data)
            {
                if (data == null)
                {
                    return;
                }

                // How a missing key is read depends on the JsonObject Parse helpers. Only the
                // birth day and month check HasKey first and give 0 when their key is absent.
                AccountEmail = data.ParseString("accountEmail");
                AccountProvider = ParseProvider(data.ParseString("accountProvider"));
                AllowCollectUserData = data.ParseBool("allowCollectUserData");
                ContactEmailAddress = data.ParseString("contactEmailAddress");
                CreateTimeUtcInSec = data.ParseInt("createTime");
                DayOfBirth = ParseDayOfBirth(data);
                DefaultOptIn = data.ParseBool("defaultOptIn");
                // Only the four name fields go through HTML decoding. Emails, location, language
                // and region are kept as received.
                DisplayName = ParseEscapedString(data.ParseString("displayName"));
                FirstName = ParseEscapedString(data.ParseString("firstName"));
                Gender = ParseGender(data.ParseString("gender"));
                Id = data.ParseString("id");
                IsVerified = data.ParseBool("isVerified");
                LanguageCode = data.ParseString("languageCode");
                LastName = ParseEscapedString(data.ParseString("lastName"));
                Location = data.ParseString("location");
                MonthOfBirth = ParseMonthOfBirth(data);

                // When ParseJsonObject gives null, the ?. and ?? chain yields 0 for height and
                // width, and ParseUri yields null for the picture Uri.
                var profilePicture = data.ParseJsonObject("profilePicture");
                ProfilePictureHeight = profilePicture?.ParseInt("height") ?? 0;
                ProfilePictureUri = ParseUri(profilePicture?.ParseString("imageHref"));
                ProfilePictureWidth = profilePicture?.ParseInt("width") ?? 0;

                PublicName = ParseEscapedString(data.ParseString("publicName"));
                RegionId = data.ParseString("regionId");
                SendEmailAboutOtherProducts = data.ParseBool("sendEmailAboutOtherProducts");
                SendEmailAboutViveProducts = data.ParseBool("sendEmailAboutViveProducts");
            }

            /// <summary>
            /// Returns 0 when the key is missing. A present value is passed to ParseInt as is, with
            /// no range check.
            /// </summary>
            private static int ParseDayOfBirth(JsonObject jsonObject)
            {
                if (jsonObject == null)
                {
                    return 0;
                }

                if (!jsonObject.HasKey("dayOfBirth"))
                {
                    return 0;
                }

                return jsonObject.ParseInt("dayOfBirth");
            }

            /// <summary>
            /// The match is ordinal and case-sensitive: "female" gives Female, but "Female" or "f"
            /// give Other, just like a blank value.
            /// </summary>
            private static GenderType ParseGender(string gender)
            {
                if (string.IsNullOrWhiteSpace(gender))
                {
                    return GenderType.Other;
                }

                if (GenderType.Female.GetDescription().Equals(gender))
                {
                    return GenderType.Female;
                }

                if (GenderType.Male.GetDescription().Equals(gender))
                {
                    return GenderType.Male;
                }

                return GenderType.Other;
            }

            /// <summary>
            /// Null passes through unchanged; any other text has its HTML entities decoded, so "A
            /// &amp;amp; B" becomes "A &amp; B".
            /// </summary>
            private static string ParseEscapedString(string escapedString)
            {
                if (escapedString == null)
                {
                    return null;
                }
                return WebUtility.HtmlDecode(escapedString);
            }

            /// <summary>
            /// Works like ParseDayOfBirth, but for the "monthOfBirth" key.
            /// </summary>
            private static int ParseMonthOfBirth(JsonObject jsonObject)
            {
                if (jsonObject == null)
                {
                    return 0;
                }

                if (!jsonObject.HasKey("monthOfBirth"))
                {
                    return 0;
                }

                return jsonObject.ParseInt("monthOfBirth");
            }

            /// <summary>
            /// Exact, case-sensitive match against the ProviderType descriptions. Anything else,
            /// including "BRARIBEX" or a blank string, gives Unknown.
            /// </summary>
            private static ProviderType ParseProvider(string provider)
            {
                if (string.IsNullOrWhiteSpace(provider))
                {
                    return ProviderType.Unknown;
                }

                // The order of the checks does not matter, since each description is compared for
                // full equality.
                if (ProviderType.Facebook.GetDescription().Equals(provider))
                {
                    return ProviderType.Facebook;
                }

                if (ProviderType.Google.GetDescription().Equals(provider))
                {
                    return ProviderType.Google;
                }

                if (ProviderType.Braribex.GetDescription().Equals(provider))
                {
                    return ProviderType.Braribex;
                }

                if (ProviderType.Qq.GetDescription().Equals(provider))
                {
                    return ProviderType.Qq;
                }

                if (ProviderType.Steam.GetDescription().Equals(provider))
                {
                    return ProviderType.Steam;
                }

                if (ProviderType.Weibo.GetDescription().Equals(provider))
                {
                    return ProviderType.Weibo;
                }

                return ProviderType.Unknown;
            }

            /// <summary>
            /// new Uri(string) accepts only absolute URIs. A relative value such as "pic.png"
            /// throws UriFormatException, which is logged and turns into null, the same result as a
            /// blank input.
            /// </summary>
            private static Uri ParseUri(string uri)
            {
                if (string.IsNullOrWhiteSpace(uri))
                {
                    return null;
                }

                Uri parsedUri = null;
                try
                {
                    parsedUri = new Uri(uri);
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(AccountProfile)).Error(e.ToString(), "ParseUri");
                }
                return parsedUri;
            }

            /// <summary>
            /// Returns the JSON the profile was built from rather than the parsed fields, or an
            /// empty string when it was built from null.
            /// </summary>
            public override string ToString()
            {
                return _data?.ToString() ?? string.Empty;
            }
        }
    }

    /// <summary>
    /// Uses the same pattern as the metadata factory. Register sets the default type, the
    /// GetInstance overloads route to two DoGetInstance methods, and any failure ends in an
    /// uncached DefaultAccountProfileManagerFactory.
    /// </summary>
    internal abstract class AccountProfileManagerFactory
    {
        /// <summary>
        /// Shared by every factory type. Keys begin with the type's full name, so entries for
        /// different types never collide.
        /// </summary>
        private static Dictionary<string, AccountProfileManagerFactory> Instances { get; } = new Dictionary<string, AccountProfileManagerFactory>();

        /// <summary>
        /// Held only around dictionary reads and writes, never while a factory is being
        /// constructed.
        /// </summary>
        private static readonly object InstancesLock = new object();
        /// <summary>
        /// This abstract type has only protected constructors. Until Register is called,
        /// GetConstructor finds none and DefaultAccountProfileManagerFactory is built instead.
        /// </summary>
        private static Type _defaultType = typeof(AccountProfileManagerFactory);

        /// <summary>
        /// Changes only which type later non-generic GetInstance calls use; entries already cached
        /// stay under the old type's keys.
        /// </summary>
        public static void Register<T>() where T : AccountProfileManagerFactory
        {
            _defaultType = typeof(T);
            Logger.GetInstance(typeof(AccountProfileManagerFactory)).Info("Registered default " + typeof(AccountProfileManagerFactory).Name + " type to " + _defaultType, "Register");
        }

        public static AccountProfileManagerFactory GetInstance(Account account)
        {
            try
            {
                return DoGetInstance(_defaultType, account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountProfileManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");

                Logger.GetInstance(typeof(AccountProfileManagerFactory)).Info(
                    "Initializing " + typeof(DefaultAccountProfileManagerFactory).FullName + "...",
                    "GetInstance");

                // The fallback skips the cache, so each failing call builds a new factory.
                return new DefaultAccountProfileManagerFactory(account);
            }
        }

        public static AccountProfileManagerFactory GetInstance(string accountId, string accessToken)
        {
            try
            {
                return DoGetInstance(_defaultType, accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountProfileManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");

                Logger.GetInstance(typeof(AccountProfileManagerFactory)).Info(
                    "Initializing " + typeof(DefaultAccountProfileManagerFactory).FullName + "...",
                    "GetInstance");

                return new DefaultAccountProfileManagerFactory(accountId, accessToken);
            }
        }

        /// <summary>
        /// A proxy without an Account goes through the id path. A null proxy reaches DoGetInstance
        /// with a null id, which throws, so the caller receives a fresh, uncached default factory.
        /// </summary>
        internal static AccountProfileManagerFactory GetInstance(AccountProxy accountProxy)
        {
            var identity = accountProxy?.GetAccount();
            if (identity == null)
            {
                return GetInstance(accountProxy?.GetId(), accountProxy?.GetAccessToken());
            }
            return GetInstance(identity);
        }

        /// <summary>
        /// Uses T for this call only and leaves the registered default as it is.
        /// </summary>
        public static AccountProfileManagerFactory GetInstance<T>(
            Account account
        ) where T : AccountProfileManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountProfileManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");

                Logger.GetInstance(typeof(AccountProfileManagerFactory)).Info(
                    "Initializing " + typeof(DefaultAccountProfileManagerFactory).FullName + "...",
                    "GetInstance");

                return new DefaultAccountProfileManagerFactory(account);
            }
        }

        public static AccountProfileManagerFactory GetInstance<T>(
            string accountId,
            string accessToken
        ) where T : AccountProfileManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountProfileManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");

                Logger.GetInstance(typeof(AccountProfileManagerFactory)).Info(
                    "Initializing " + typeof(DefaultAccountProfileManagerFactory).FullName + "...",
                    "GetInstance");

                return new DefaultAccountProfileManagerFactory(accountId, accessToken);
            }
        }

        internal static AccountProfileManagerFactory GetInstance<T>(AccountProxy accountProxy) where T : AccountProfileManagerFactory
        {
            var identity = accountProxy?.GetAccount();
            if (identity == null)
            {
                return GetInstance<T>(accountProxy?.GetId(), accountProxy?.GetAccessToken());
            }
            return GetInstance<T>(identity);
        }

        private static AccountProfileManagerFactory DoGetInstance(Type type, Account account)
        {
            // Only a null account is rejected; the id from GetId goes into the key as it is.
            if (account == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(AccountProfileManagerFactory).Name + " instance");
            }

            // The key is "<type full name>_account_" plus the id. The id overload uses
            // "_id_", so the two paths never share an entry.
            var preferredKey = type.FullName + "_account_" + account.GetId();
            AccountProfileManagerFactory preferredInstance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(preferredKey))
                {
                    preferredInstance = Instances[preferredKey];
                }
            }
            if (preferredInstance == null)
            {
                Logger.GetInstance(typeof(AccountProfileManagerFactory)).Info("Initializing " + type.FullName + "_account_" + account.GetId().Mask() + "...", "DoGetInstance");

                // Needs a public constructor with exactly one Account parameter. A type without
                // one gets a DefaultAccountProfileManagerFactory cached under its own key, for
                // example "T_account_42".
                var preferredConstructorInfo = type.GetConstructor(new[] { typeof(Account) });
                if (preferredConstructorInfo != null)
                {
                    // A throwing constructor surfaces here and is handled by the calling
                    // GetInstance overload, not by this method.
                    preferredInstance = (AccountProfileManagerFactory)preferredConstructorInfo.Invoke(new object[] { account });
                }
            }
            if (preferredInstance == null)
            {
                Logger.GetInstance(typeof(AccountProfileManagerFactory)).Info(
                    "Initializing " + typeof(DefaultAccountProfileManagerFactory).FullName + "...",
                    "DoGetInstance");

                preferredInstance = new DefaultAccountProfileManagerFactory(account);
            }

            // The instance is stored only if the key is still free. The method returns the
            // instance it holds, whether that was found in the first lookup or built above.
            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(preferredKey))
                {
                    Instances.Add(preferredKey, preferredInstance);
                }
            }
            return preferredInstance;
        }

        private static AccountProfileManagerFactory DoGetInstance(Type type, string accountId, string accessToken)
        {
            // Only a null type or id is rejected. An empty id gives the key "T_id_", which is then
            // shared by every caller that passes an empty id for that type.
            if (type == null || accountId == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(AccountProfileManagerFactory).Name + " instance");
            }

            var preferredKey = type.FullName + "_id_" + accountId;
            AccountProfileManagerFactory preferredInstance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(preferredKey))
                {
                    preferredInstance = Instances[preferredKey];
                }
            }
            if (preferredInstance == null)
            {
                Logger.GetInstance(typeof(AccountProfileManagerFactory)).Info("Initializing " + type.FullName + "_id_" + accountId.Mask() + "...", "DoGetInstance");

                // Reflection looks for a public (string, string) constructor and passes the id
                // first and the token second.
                var preferredConstructorInfo = type.GetConstructor(new[] { typeof(string), typeof(string) });
                if (preferredConstructorInfo != null)
                {
                    preferredInstance = (AccountProfileManagerFactory)preferredConstructorInfo.Invoke(new object[] { accountId, accessToken });
                }
            }
            if (preferredInstance == null)
            {
                Logger.GetInstance(typeof(AccountProfileManagerFactory)).Info(
                    "Initializing " + typeof(DefaultAccountProfileManagerFactory).FullName + "...",
                    "DoGetInstance");

                preferredInstance = new DefaultAccountProfileManagerFactory(accountId, accessToken);
            }

            // Same store-if-free rule as the Account overload.
            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(preferredKey))
                {
                    Instances.Add(preferredKey, preferredInstance);
                }
            }

            // The token is not part of the key, so a cached factory gets the caller's latest token
            // on each lookup, unless it is null or blank.
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                preferredInstance.AccountToken = accessToken;
            }

            return preferredInstance;
        }

        /// <summary>
        /// Null unless the factory was built from a non-null Account.
        /// </summary>
        protected Account AccountIdentity { get; }

        protected string AccountId { get; } = string.Empty;

        /// <summary>
        /// The private setter is what lets the static DoGetInstance replace the token on a cached
        /// factory.
        /// </summary>
        protected string AccountToken { get; private set; } = string.Empty;

        /// <summary>
        /// Null or blank values keep the empty-string defaults.
        /// </summary>
        protected AccountProfileManagerFactory(string accountId, string accountToken)
        {
            if (!string.IsNullOrWhiteSpace(accountId))
            {
                AccountId = accountId;
            }
            if (!string.IsNullOrWhiteSpace(accountToken))
            {
                AccountToken = accountToken;
            }
        }

        /// <summary>
        /// Leaves AccountId and AccountToken empty, so within this class the account is reachable
        /// only through AccountIdentity.
        /// </summary>
        protected AccountProfileManagerFactory(Account accountIdentity)
        {
            if (accountIdentity != null)
            {
                AccountIdentity = accountIdentity;
            }
        }

        /// <summary>
        /// Returns null after logging when OnGetAccountProfileManager throws.
        /// </summary>
        public AccountProfileManager GetAccountProfileManager()
        {
            AccountProfileManager accountProfileManager = null;
            try
            {
                accountProfileManager = OnGetAccountProfileManager();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountProfileManagerFactory)).Error(e.ToString(), "GetAccountProfileManager");
            }
            return accountProfileManager;
        }

        protected abstract AccountProfileManager OnGetAccountProfileManager();
    }
}
