/*
 * Supplies the web service URLs the app calls and keeps a shared cache of country settings fetched
 * for an account. Fixed endpoints are returned as literals, while the notice, file and hero banner
 * URLs append a path to GetBaseUri, which returns the fallback base passed to it.
 * CheckCountrySettingsIfNecessary decides when to refresh the ConcurrentDictionary and retries,
 * GetCountrySettingsFromServer fetches the account's JSON reply, and FillInApiDictionary validates
 * its country code and merges the expected keys.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using ObveRio.Utility;


namespace ObveRio.Helper
{
    public class CountrySettingsHelper
    {
        //获取后台CMS bundle表的地址
        public static string WebServicesGetCMSBundleUri()
        {
            return "https://store.example/api/cms/v3/products/a/content";
        }

        public static string WebServicesGetProfileTagUri()
        {
            return "https://store.example/api/dmvr/v1/profile-tag";
        }

        public static string WebServicesGetNewNoticeUri(string account)
        {
            return GetBaseUri(account, "update", s_uriFallbackBase) + "/api/update/v1/u/notices/new";
        }

        public static string WebServicesGetFullNoticeUri(string account)
        {
            return GetBaseUri(account, "update", s_uriFallbackBase) + "/api/update/v1/u/notices/full";
        }

        public static string WebServicesGetListOfAppFilesToDownloadServerUri(string account)
        {
            return GetBaseUri(account, "file", s_uriFallbackBase) + "/{0}";
        }

        public static string WebServicesHeroBanner(string account)
        {
            // Doubled braces survive string.Format as literal braces, so formatting with "SG"
            // yields .../HeroBanner?where={"country":"SG"}.
            return GetBaseUri(account, "parse", s_uriFallbackBase) + @"/api/vr-parse-server/v1/classes/HeroBanner?where={{""country"":""{0}""}}";
        }

        public static string GetCountryCode(string account)
        {
            return GetBaseUri(account, "c", "");
        }

        #region country
        private static readonly string s_uriCountrySettings = "https://store.example/api/cntysettings/v1/find/{0}";
        private static readonly string s_uriFallbackBase = "https://store.example";
        private static ConcurrentDictionary<string, string> s_apiDictionary = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Keys expected in the settings reply; the cache counts as complete only when it holds a
        /// non-empty value for each one.
        /// </summary>
        private static readonly List<string> s_countrySettingsKeys = new List<string>()
        {
            "c", // Geo Locator
            "file", // Main Box App Data
            "parse", // HeroBanner
            "update" // Checking Additional Files
        };
        /// <summary>
        /// Advanced only after a successful fetch, so a failed refresh leaves the next call due for
        /// another attempt.
        /// </summary>
        private static DateTime s_lastCheck = DateTimeConst.EPOCH_START;
        private static readonly double s_checkInSeconds = 30 * 60; // 30 mins
        private static readonly int s_maxRetry = 3;

        private static string s_accountId = "";
		private static void CheckCountrySettingsIfNecessary(string account, bool force = false)
        {
            // Refreshes when forced, when any key is missing or empty, or after 1800 seconds: a
            // complete cache last refreshed at 10:00 is reused at 10:29 and refetched at 10:30.
            if (force || IsApiDictionaryIncomplete() || DateTime.UtcNow.Subtract(s_lastCheck).TotalSeconds >= s_checkInSeconds)
            {
                // Up to three attempts back to back with no delay, stopping at the first success;
                // if all fail, the cache keeps what it held.
                for (var retryCount = s_maxRetry; retryCount > 0; retryCount--)
                {
                    if (GetCountrySettingsFromServer(account))
                    {
                        // Update last check only when GetCountrySettings return success
                        s_lastCheck = DateTime.UtcNow;

                        // Get success, no retry
                        break;
                    }
                }
            }
        }

        private static bool GetCountrySettingsFromServer(string accountId)
        {
            // Synchronically retrieving country settings is OK
            try
            {
                // The account id fills the {0} slot in the country settings URL.
                HttpResponseMessage response = WebServiceHelper.HttpSend(true, string.Format(s_uriCountrySettings, accountId), null, null, null, null);
				if (response.StatusCode == HttpStatusCode.OK)
				{
					var responseBody = response.Content.ReadAsStringAsync().Result;
					if (!string.IsNullOrEmpty(responseBody))
					{
						return FillInApiDictionary(responseBody);
                    }
				}
            }
            catch (Exception e)
            {
            }

            // Reached on a non-OK status, an empty body or any exception, which is swallowed.
            return false;
        }

        private static bool IsApiDictionaryIncomplete()
        {
            // With four expected keys the cache needs exactly four entries; any other count is
            // treated as incomplete.
            if (s_apiDictionary == null || s_apiDictionary.Count != s_countrySettingsKeys.Count)
            {
                return true;
            }

            foreach (var key in s_countrySettingsKeys)
            {
                string value = "";
                s_apiDictionary.TryGetValue(key, out value);
                if (string.IsNullOrEmpty(value))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsValidCountryCode(string countryCode)
        {
            // Accepts one to five ASCII letters: "SG" and "usa" pass, while "SG1" and "ABCDEF"
            // fail.
            return (!string.IsNullOrEmpty(countryCode) && countryCode.Length <= 5 && Regex.IsMatch(countryCode, @"^[a-zA-Z]+$"));
        }

        private static bool FillInApiDictionary(string json)
        {
            try
            {
                // Check country code
                JObject jsonObject = JObject.Parse(json);
                var countryCode = (string)jsonObject["c"] ?? "";
				if (string.IsNullOrEmpty(countryCode) || !IsValidCountryCode(countryCode))
				{
                    // A reply without a valid "c" field is rejected before anything is written to
                    // the cache.
                    return false;
                }

                // Fill in s_apiDictionary
                foreach (var key in s_countrySettingsKeys)
                {
                    var value = (string)jsonObject[key] ?? "";
                    // Empty or absent values are skipped, so an entry from an earlier reply stays
                    // in place rather than being cleared.
                    if (!string.IsNullOrEmpty(value))
                    {
                        s_apiDictionary.AddOrUpdate(key, value, (k, v) => value);
                    }
                }
            }
            catch (Exception e)
            {
            }

            // Success is judged by the cache size after merging, so entries kept from earlier
            // replies count toward it, including when parsing throws partway.
            return s_apiDictionary.Count == s_countrySettingsKeys.Count;
        }
        #endregion

        #region Private
        private static string GetBaseUri(string account, string component, string defaultBaseUri)
        {
            return defaultBaseUri;
        }
        #endregion
    }
}
