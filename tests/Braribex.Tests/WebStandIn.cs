using System;
using System.Linq;
using Braribex.Stubs.WebServices;

namespace Braribex.Tests
{
    /// <summary>
    /// Starts the web services stand-in (stubs/WebServices) once per test run, and points settings at it.
    /// </summary>
    public static class WebStandIn
    {
        private static readonly Lazy<string> s_baseUri = new Lazy<string>(() =>
        {
            string baseUri = StandIn.StartAsync().GetAwaiter().GetResult().Urls.First().TrimEnd('/') + "/";
            Environment.SetEnvironmentVariable("BraribexTellemexPlatformStoreCountrySettingsLookupUriTemplate", baseUri + "api/cntysettings/v1/find/{0}");
            return baseUri;
        });

        /// <summary>The stand-in's base address, ending in '/'.</summary>
        public static string BaseUri => s_baseUri.Value;

        /// <summary>A new account id (starting with PREFIX) and an auth key the stand-in's parts know it by.</summary>
        public static (string Id, string Token) NewAccount(string prefix)
        {
            string id = prefix + Guid.NewGuid().ToString("N");
            string token = StandIn.NewToken();
            StandIn.Kind("authkey")[token] = new System.Text.Json.Nodes.JsonObject { ["accountId"] = id };
            StandIn.Kind("token")[token] = new System.Text.Json.Nodes.JsonObject { ["account_id"] = id, ["expires"] = StandIn.NowMs() + 3600000 };
            return (id, token);
        }

        /// <summary>Points the setting KEY at the stand-in's address plus PATH, and returns that address.</summary>
        public static string Point(string key, string path)
        {
            string uri = BaseUri + path.TrimStart('/');
            Environment.SetEnvironmentVariable(key, uri);
            return uri;
        }
    }
}
