/*
 * Defines an abstract manager that fetches account metadata through sync and async overrides and
 * is pointed at an account through fluent SetAccount overloads. Every public call logs and
 * swallows exceptions, returning null or the manager itself. The nested AccountMetadata turns a
 * JSON object into six service base URIs by reading the "uri" and "webUri" strings of the
 * avatarService, profileService and service sections. A property stays null when its section or
 * key is missing, blank or not parseable as a URI.
 */
using System;
using System.Threading.Tasks;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Identity
{
    internal abstract partial class AccountMetadataManager
    {
        public async Task<AccountMetadata> GetAccountMetadataAsync()
        {
            // Null is returned both when the override produces no metadata and when it throws.
            AccountMetadata result = null;
            try
            {
                result = await OnGetAccountMetadataAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger
                    .GetInstance(typeof(AccountMetadataManager))
                    .Error(e.ToString(), "GetAccountMetadataAsync");
            }

            return result;
        }

        protected abstract Task<AccountMetadata> OnGetAccountMetadataAsync();

        public class AccountMetadata
        {
            /// <summary>
            /// Kept so ToString can return the raw JSON; the six properties are filled from it
            /// once, in the constructor.
            /// </summary>
            private readonly JsonObject _data;

            public Uri AvatarServiceWebBaseUri
            { get; private set; }

            public Uri AvatarServiceBaseUri
            { get; private set; }

            public Uri ProfileServiceWebBaseUri
            { get; private set; }

            public Uri ProfileServiceBaseUri
            { get; private set; }

            public Uri ServiceWebBaseUri
            { get; private set; }

            public Uri ServiceBaseUri
            { get; private set; }

            public AccountMetadata(
                JsonObject jsonObject
            )
            {
                _data = jsonObject;

                // A null jsonObject is accepted, and the null-conditional calls in ParseData then
                // leave all six properties null.
                ParseData(_data);
            }

            private void ParseData(
                JsonObject data
            )
            {
                // Each section is read once and shared by its two keys; if data or the section is
                // null, ParseUri returns null for both.
                var configAvatarService = data?.ParseJsonObject("avatarService");
                AvatarServiceBaseUri = ParseUri(configAvatarService, "uri");
                AvatarServiceWebBaseUri = ParseUri(configAvatarService, "webUri");

                var configProfileService = data?.ParseJsonObject("profileService");
                ProfileServiceBaseUri = ParseUri(configProfileService, "uri");
                ProfileServiceWebBaseUri = ParseUri(configProfileService, "webUri");

                var configService = data?.ParseJsonObject("service");
                ServiceBaseUri = ParseUri(configService, "uri");
                ServiceWebBaseUri = ParseUri(configService, "webUri");
            }

            private static Uri ParseUri(
                JsonObject jsonObject,
                string key
            )
            {
                if (jsonObject == null || String.IsNullOrWhiteSpace(key))
                {
                    return null;
                }

                // An absent or blank value yields null without attempting to build a Uri.
                var valueString = jsonObject.ParseString(key);
                if (String.IsNullOrWhiteSpace(valueString))
                {
                    return null;
                }

                Uri result = null;
                try
                {
                    // The Uri constructor throws UriFormatException for text it cannot parse, such
                    // as a bare word like "avatar". That exception is logged and this property
                    // stays null, while the other properties still parse.
                    result = new Uri(valueString);
                }
                catch (Exception e)
                {
                    Logger
                        .GetInstance(typeof(AccountMetadata))
                        .Error(e.ToString(), "ParseUri");
                }

                return result;
            }

            public override string ToString()
            {
                // Returns the JSON text as given, or an empty string when the metadata was built
                // from null.
                return _data?.ToString() ?? String.Empty;
            }
        }
    }

    internal abstract partial class AccountMetadataManager
    {
        public AccountMetadata GetAccountMetadata()
        {
            AccountMetadata result = null;
            try
            {
                result = OnGetAccountMetadata();
            }
            catch (Exception e)
            {
                Logger
                    .GetInstance(typeof(AccountMetadataManager))
                    .Error(e.ToString(), "GetAccountMetadata");
            }

            return result;
        }

        protected abstract AccountMetadata OnGetAccountMetadata();
    }

    internal abstract partial class AccountMetadataManager
    {
        public Uri GetServerUri()
        {
            // Null when the override has no server URI or throws.
            Uri result = null;
            try
            {
                result = OnGetServerUri();
            }
            catch (Exception e)
            {
                Logger
                    .GetInstance(typeof(AccountMetadataManager))
                    .Error(e.ToString(), "GetServerUri");
            }

            return result;
        }

        protected abstract Uri OnGetServerUri();
    }

    internal abstract partial class AccountMetadataManager
    {
        public AccountMetadataManager SetAccount(
            Account account
        )
        {
            // A null account leaves the manager unchanged and skips the override; the same
            // instance is returned, so a chain of calls continues.
            if (account == null)
            {
                return this;
            }

            // Starts as this, so a throwing override still returns the current manager; a null
            // returned by the override is passed through.
            AccountMetadataManager result = this;
            try
            {
                result = OnSetAccount(account);
            }
            catch (Exception e)
            {
                Logger
                    .GetInstance(typeof(AccountMetadataManager))
                    .Error(e.ToString(), "SetAccount");
            }

            return result;
        }

        public AccountMetadataManager SetAccount(
            string accountId,
            string accountToken
        )
        {
            // Both the id and the token must be non-blank; otherwise the override is not called
            // and this is returned.
            if (String.IsNullOrWhiteSpace(accountId)
                || String.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }

            AccountMetadataManager result = this;
            try
            {
                result = OnSetAccount(accountId, accountToken);
            }
            catch (Exception e)
            {
                Logger
                    .GetInstance(typeof(AccountMetadataManager))
                    .Error(e.ToString(), "SetAccount");
            }

            return result;
        }

        protected abstract AccountMetadataManager OnSetAccount(
            Account account
        );

        protected abstract AccountMetadataManager OnSetAccount(
            string accountId,
            string accountToken
        );
    }
}
