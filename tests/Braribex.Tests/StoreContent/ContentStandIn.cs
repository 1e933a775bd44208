using System;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace Braribex.Tests.StoreContent
{
    /// <summary>Points the store settings at the stand-in and makes accounts there.</summary>
    internal static class ContentStandIn
    {
        private static readonly HttpClient Http = new HttpClient();

        static ContentStandIn()
        {
            WebStandIn.Point("BraribexTellemexPlatformStoreCountrySettingsSupportedListUri", "api/cntysettings/v1/cnty/list");
            WebStandIn.Point("BraribexTellemexPlatformStoreCountrySettingsCountryNameListUri", "api/cntysettings/v1/cntynames/");
            WebStandIn.Point("BraribexTellemexPlatformStoreCountrySettingsRegisterUri", "api/cntysettings/v1/register");
            WebStandIn.Point("BraribexTellemexPlatformStoreClientProfileUri", "api/dmvr/v1/profile-tag");
            WebStandIn.Point("BraribexTellemexPlatformUsoppBaseUri", "");
            foreach (string svc in new[] { "ClientProfile", "Cms", "CmsUser", "ContentConsent", "CountrySettings", "Drm", "Installs", "Optimusprime", "Payment", "Playtime", "Policy", "StoreUpdate", "UserApps", "User" })
            {
                Environment.SetEnvironmentVariable("BraribexTellemexPlatformStore" + svc + "ConnectionRetryIntervalInSec", "0");
            }
        }

        /// <summary>A new account id with an auth key the stand-in issued.</summary>
        public static (string Id, string Token) NewAccount()
        {
            return WebStandIn.NewAccount("acct-");
        }

        public static JsonNode Post(string path, JsonObject body)
        {
            HttpResponseMessage response = Http.PostAsync(WebStandIn.BaseUri + path,
                new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return string.IsNullOrEmpty(text) ? null : JsonNode.Parse(text);
        }

        /// <summary>Makes every call of the account answer STATUS.</summary>
        public static void Fault(string accountId, int status)
        {
            Post("stand-in/faults", new JsonObject { ["accountId"] = accountId, ["status"] = status });
        }

        public static void Own(string accountId, string appId, long createdDate = 1700000000000)
        {
            Post("stand-in/store1/owned/" + accountId + "-" + appId,
                new JsonObject { ["accountId"] = accountId, ["appId"] = appId, ["createdDate"] = createdDate, ["isHidden"] = false });
        }
    }
}
