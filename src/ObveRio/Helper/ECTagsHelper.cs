/*
 * Builds the tag list that identifies the running Windows version and the process bitness, and
 * caches it in a static field after the first success. GetECTags first tries the local version
 * table in GetECTagOffline. Only if that yields nothing does it post the platform, version and
 * bitness to the profile-tag web service, up to three times, through WebServiceHelper.HttpSend. A
 * null result means both routes failed, and because the cache then stays null, the next call runs
 * the whole sequence again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObveRio.Helper
{
    class ECTagsHelper
    {
        /// <summary>
        /// IntPtr.Size is the pointer size of the current process, so a 64-bit process gives 8 * 8
        /// = 64 and "64", while a 32-bit process on 64-bit Windows reports "32".
        /// </summary>
        public static readonly string s_osArch = (IntPtr.Size * 8 == 64) ? "64" : "32";
        /// <summary>
        /// Cache shared by all callers, where null means not yet resolved; it is public and
        /// writable, so outside code can preset or clear it.
        /// </summary>
        public static string[] s_ecTags = null;

        // Return null if failure
        public static string[] GetECTags()
        {
            if (s_ecTags != null)
            {
                return s_ecTags;
            }

            // 1. Try to get it offline
            s_ecTags = GetECTagOffline();
            if (s_ecTags != null)
            {
                return s_ecTags;
            }

            // 2. Try to get it from server
            int failureRetries = 3;
            // Makes three attempts back to back with no delay between them, and each failed
            // attempt leaves s_ecTags null.
            while (failureRetries > 0)
            {
                failureRetries--;
                s_ecTags = GetECTagFromServer();
                if (s_ecTags != null)
                {
                    return s_ecTags;
                }
            }

            return null;
        }

        // Support Win7, Win8, Win8.1 and Win10
        private static string[] GetECTagOffline()
        {
            OperatingSystem os = Environment.OSVersion;
            if (String.Compare(os.Platform.ToString(), "Win32NT", true) == 0)
            {
                string verTag = "";
                // ToString(2) keeps only major.minor, so version 6.3.9600 becomes "6.3" and maps
                // to "os:win8.1"; any other pair leaves verTag empty and the method returns null.
                switch (os.Version.ToString(2))
                {
                    case "6.1":
                        verTag = "os:win7";
                        break;
                    case "6.2":
                        verTag = "os:win8";
                        break;
                    case "6.3":
                        verTag = "os:win8.1";
                        break;
                    case "10.0":
                        verTag = "os:win10";
                        break;
                    default:
                        break;
                }

                if (!String.IsNullOrEmpty(verTag))
                {
                    // On a 64-bit process reporting "6.1" this returns { "os:win7", "osbits:64" }.
                    return new string[] { verTag, "osbits:" + s_osArch };
                }
            }

            return null;
        }

        private static string[] GetECTagFromServer()
        {
            string webServicesUri = CountrySettingsHelper.WebServicesGetProfileTagUri();
            OperatingSystem os = Environment.OSVersion;
            var param = new Dictionary<string, string>()
            {
                { "platform", os.Platform.ToString() },
                { "version", os.Version.ToString(2) },
                { "osBits", s_osArch }
            };
            string text = JsonConvert.SerializeObject(param, Formatting.None);
            var content = new StringContent(text, Encoding.UTF8, "application/json");
            try
            {
                // Sends a POST with no query parameters and no custom headers, setting only the
                // vendor Accept type.
                HttpResponseMessage responseMessage = WebServiceHelper.HttpSend(false, webServicesUri, null, null, "application/vnd.braribex.dmvr.app-tag+json", content);
                if (responseMessage.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    string responseText = responseMessage.Content.ReadAsStringAsync().Result;
                    if (!String.IsNullOrEmpty(responseText))
                    {
                        dynamic stuff = JObject.Parse(responseText);
                        // Expects a JSON object with an ecTags string array, and any parse or
                        // conversion error lands in the catch below and yields null.
                        var tags = stuff?["ecTags"].ToObject<string[]>();
                        if (tags != null)
                        {
                            return tags;
                        }
                    }
                }
            }
            catch (Exception)
            {

            }

            return null;
        }
    }
}
