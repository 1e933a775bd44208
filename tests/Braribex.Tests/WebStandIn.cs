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

        /// <summary>Points the setting KEY at the stand-in's address plus PATH, and returns that address.</summary>
        public static string Point(string key, string path)
        {
            string uri = BaseUri + path.TrimStart('/');
            Environment.SetEnvironmentVariable(key, uri);
            return uri;
        }
    }
}
