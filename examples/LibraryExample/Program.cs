using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Auth;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Orbit;
using Braribex.Tellemex.Platform.Store;

namespace LibraryExample
{
    /// <summary>
    /// Runs the library's jobs against the web services at the address given (the stand-in in
    /// stubs/WebServices): country settings, the OAuth2 sign-in, the account's profile, its
    /// licences, and the Orbit start.
    /// </summary>
    public static class Program
    {
        private const string AppId = "app-orchard";

        public static async Task<int> Main(string[] args)
        {
            string baseUri = (args.Length > 0 ? args[0] : "http://127.0.0.1:5080/").TrimEnd('/') + "/";
            string login = args.Length > 1 ? args[1] : "seed-account-1";

            // The settings (Config: environment variables named like their keys) that point the library at the services.
            Point("BraribexTellemexPlatformStoreCountrySettingsLookupUriTemplate", baseUri + "api/cntysettings/v1/find/{0}");
            Point("BraribexTellemexPlatformAuthAuthorizationUri", baseUri + "SS/api/gateway/v1/desktop/infinity");
            Point("BraribexTellemexPlatformAuthAccessTokenUri", baseUri + "SS/Services/OAuth/Token");
            Point("BraribexTellemexPlatformAuthTokenInfoUriV2", baseUri + "SS/api/oauth/v2/verify-token");
            Point("BraribexTellemexPlatformIdentityLogoutUri", baseUri + "logout");
            Point("BraribexTellemexPlatformStoreClientProfileUri", baseUri + "api/dmvr/v1/profile-tag");
            Point("BraribexTellemexPlatformIdentityAccountProfileBaseUri", baseUri + "SS/");
            Point("BraribexTellemexPlatformIdentityAccountPublicIdUri", baseUri + "SS/api/user-identity/v1/user-id");

            // Sign-in: the account manager runs the OAuth2 authorization-code exchange.
            ConsoleOAuth2Factory.Login = login;
            OAuth2Factory.Register<ConsoleOAuth2Factory>();
            var accountManager = AccountManager.GetInstance();
            var signIn = await accountManager.CreateAccountAsync(CancellationToken.None);
            Console.WriteLine("Sign-in: " + signIn.Status + ", account " + signIn.AccountId);
            if (signIn.Status != AccountManager.AccountStatus.Ok)
            {
                return 1;
            }
            var account = accountManager.GetAccount(signIn.AccountId);
            string accountId = account.GetId();
            string accessToken = account.GetAccessToken();

            var countrySettings = CountrySettingManagerFactory.GetInstance(account).GetCountrySettingManager().GetCountrySettings();
            Console.WriteLine("Country: " + countrySettings.GetCountryCode() + ", licence service at " + countrySettings.GetServiceBaseUri("drm"));

            var profileManager = AccountProfileManagerFactory.GetInstance(accountId, accessToken).GetAccountProfileManager();
            var profile = profileManager.GetAccountProfile(AccountProfileManager.SyncType.FullSync);
            Console.WriteLine("Profile: " + profile?.DisplayName + ", public id " + profileManager.GetPublicId());

            var licences = ContentLicensingManagerV2Factory.GetInstance(account).GetContentLicensingManager().LoadContentLicensingList();
            Console.WriteLine("Licences owned: " + licences.Count);
            var contentKeyManager = ContentKeyManagerFactory.GetInstance(account).GetContentKeyManager();
            Console.WriteLine("Public key of " + AppId + ": " + (contentKeyManager.GetPublicKey(AppId)?.Split('\n')[0] ?? "none"));
            var licence = contentKeyManager.GetLicense(AppId);
            Console.WriteLine("Licence of " + AppId + ": " + licence.Status + " " + licence.RawData);

            // The Orbit start registers the listeners with the native message proxy (Windows only).
            Server.Start(account);
            Console.WriteLine("Orbit start: " + (Braribex.Vita.Core.Runtime.Platform.IsWindows ? "listeners registered" : "nothing registered, the native message transport is Windows-only"));

            return 0;
        }

        private static void Point(string key, string uri)
        {
            Environment.SetEnvironmentVariable(key, uri);
        }

        /// <summary>The library's OAuth2 factory, with a console user agent in place of the desktop browser.</summary>
        private class ConsoleOAuth2Factory : DefaultOAuth2Factory
        {
            public static string Login { get; set; }

            protected override OAuth2Client OnGetClient(OAuth2Config config)
            {
                return new ConsoleClient().Initialize(config);
            }

            private class ConsoleClient : DefaultOAuth2Client
            {
                /// <summary>Opens the login page as a browser would, signing in as Login.</summary>
                protected override bool LaunchUserAgentToAuthorize(Uri uri)
                {
                    Task.Run(() => new HttpClient().GetAsync(uri + "&account=" + Uri.EscapeDataString(Login)));
                    return true;
                }
            }
        }
    }
}
