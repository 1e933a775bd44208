/*
 * Aims the library's auth and identity settings at WebStandIn and runs the sign-in flow over raw
 * HTTP. Uri forces the one-time pointing held in s_pointed before it builds any address, so every
 * helper here gets the settings in place first. SignInAsync opens the authorization page with the
 * account in its query, takes the code from the redirect, and trades it at the token endpoint.
 * HeadlessOAuth2Factory and HeadlessAccountManager plug into the library's factories, so the
 * library's own authorize flow reaches the login page with the account held in Login.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Auth;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Vita.Core.Json;
using Xunit;

namespace Braribex.Tests.PlatformIdentity
{
    /// <summary>Points the sign-in and account settings at the web stand-in, and signs in there as a browser would.</summary>
    internal static class IdentityStandIn
    {
        /// <summary>
        /// Only the side effect matters, and the returned true is never used. Lazy in its default
        /// mode runs the lambda once even when several threads read Value at the same time.
        /// </summary>
        private static readonly Lazy<bool> s_pointed = new Lazy<bool>(() =>
        {
            WebStandIn.Point("BraribexTellemexPlatformAuthAuthorizationUri", "SS/api/gateway/v1/desktop/infinity");
            WebStandIn.Point("BraribexTellemexPlatformAuthLegacyAuthorizationUri", "SS/Services/OAuth/Authorize");
            WebStandIn.Point("BraribexTellemexPlatformAuthAccessTokenUri", "SS/Services/OAuth/Token");
            WebStandIn.Point("BraribexTellemexPlatformAuthTokenInfoUriV2", "SS/api/oauth/v2/verify-token");
            WebStandIn.Point("BraribexTellemexPlatformIdentityLogoutUri", "logout");
            WebStandIn.Point("BraribexTellemexPlatformIdentityAccountMetadataUri", "SS/Services/Accounts/v2/Me/Metadata");
            WebStandIn.Point("BraribexTellemexPlatformIdentityAccountPublicIdUri", "SS/api/user-identity/v1/user-id");
            WebStandIn.Point("BraribexTellemexPlatformIdentityAccountProfileBaseUri", "SS/");
            WebStandIn.Point("BraribexTellemexPlatformIdentityDeviceProfileBaseUri", "");
            return true;
        });

        /// <summary>
        /// Redirects are not followed, so SignInAsync can read the code from the Location header.
        /// Following it would instead request the redirection_url. The one client is shared by
        /// every caller.
        /// </summary>
        private static readonly HttpClient Browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        /// <summary>The account id that the headless browser signs in with, per test flow.</summary>
        public static readonly AsyncLocal<string> Login = new AsyncLocal<string>();

        public static string Uri(string path)
        {
            // Reading Value is what triggers the pointing on first use; the discard just drops the
            // result.
            _ = s_pointed.Value;
            // The path is appended as is, so it can carry a query string, as SignInAsync does.
            return WebStandIn.BaseUri + path;
        }

        public static string NewAccountId()
        {
            // Each call gives "acct-" plus 32 hex digits, so tests never share an account.
            return "acct-" + Guid.NewGuid().ToString("N");
        }

        /// <summary>Signs in as ACCOUNTID through the login form and the token endpoint; returns the token reply.</summary>
        public static async Task<JsonObject> SignInAsync(string accountId)
        {
            var redirect = await Browser.GetAsync(Uri("SS/api/gateway/v1/desktop/infinity?redirection_url=http%3A%2F%2Flocalhost%3A1&account=" + accountId));
            var code = redirect.Headers.Location.Query.Substring("?code=".Length);
            // The code goes into the form body without encoding.
            var token = await Browser.PostAsync(Uri("SS/Services/OAuth/Token"), new StringContent("grant_type=authorization_code&code=" + code));
            // The parsed reply is where callers read access_token and refresh_token.
            return JsonFactory.GetInstance().GetJsonObject(await token.Content.ReadAsStringAsync());
        }

        public static async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string authKey, string json = null)
        {
            var request = new HttpRequestMessage(method, Uri(path));
            // The token travels in an "AuthKey" header, not in Authorization.
            request.Headers.Add("AuthKey", authKey);
            if (json != null)
            {
                // A body is attached only when json is given; otherwise the request is sent with
                // no content.
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }
            return await Browser.SendAsync(request);
        }

        public static async Task ExpireAsync(string accessToken)
        {
            // The token being expired is also the AuthKey of the request. A non-success reply
            // fails the calling test.
            Assert.True((await SendAsync(HttpMethod.Post, "standin/expire-token", accessToken)).IsSuccessStatusCode);
        }
    }

    /// <summary>The library's OAuth2 factory whose client opens the login page in a headless browser instead of a desktop one.</summary>
    internal class HeadlessOAuth2Factory : DefaultOAuth2Factory
    {
        protected override OAuth2Client OnGetClient(OAuth2Config config)
        {
            // Every client this factory builds is a HeadlessClient initialized with the given
            // config.
            return new HeadlessClient().Initialize(config);
        }

        private class HeadlessClient : DefaultOAuth2Client
        {
            /// <summary>
            /// Instead of opening a browser, this fires a GET at the authorization URI with the
            /// account appended. That assumes the URI already has a query. The request runs under
            /// Task.Run and is not awaited, so the method returns true at once.
            /// </summary>
            protected override bool LaunchUserAgentToAuthorize(System.Uri uri)
            {
                // Login is read before Task.Run, in the caller's async flow, where the test set
                // it.
                var account = IdentityStandIn.Login.Value;
                Task.Run(() => new HttpClient().GetAsync(uri + "&account=" + account));
                return true;
            }
        }
    }

    /// <summary>The library's account manager signing in through HeadlessOAuth2Factory, with a repository of its own.</summary>
    internal class HeadlessAccountManager : DefaultAccountManager
    {
        /// <summary>
        /// The static constructor runs once, before the first instance is built. The instance
        /// constructor then registers DefaultOAuth2Factory on every construction, so that
        /// registration comes last.
        /// </summary>
        static HeadlessAccountManager()
        {
            OAuth2Factory.Register<HeadlessOAuth2Factory>();
        }

        public HeadlessAccountManager()
        {
            OAuth2Factory.Register<DefaultOAuth2Factory>();
        }

        protected override string OnGetRepositoryName()
        {
            return "PlatformIdentityTests";
        }
    }
}
