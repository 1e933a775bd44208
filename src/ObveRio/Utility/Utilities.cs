/*
 * Helpers for registry lookups, a cached geolocation country code and locale-based URLs. The
 * registry helpers try HKCU then HKLM, each in the 32-bit and then the 64-bit view.
 * getRegistryValue keeps a single value, while getRegistryAllValue concatenates a recursive dump
 * from every combination where the key opens. The country code cache lives in two static fields
 * shared by all callers without locking.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Net;
using Microsoft.Win32;
using log4net;
using Braribex.Tellemex.Platform.Globalization;

namespace ObveRio.Utility
{
    public class Utilities
    {
        private static  readonly ILog Log = LogManager.GetLogger(typeof(Utilities));
        private const int GeoLocationCheckTaskTimeoutInMilli = 5000;

        /// <summary>
        /// Time of the last successful lookup, compared against UtcNow to give the cache a
        /// one-minute lifetime.
        /// </summary>
        private static DateTime _geolocationCountryCodeCacheLastSuccessDate = DateTimeConst.EPOCH_START;
        /// <summary>
        /// A cache that is empty or reads unknown (in any case) is never served as fresh and always
        /// triggers a new lookup.
        /// </summary>
        private static string _geolocationCountryCodeCache = string.Empty;

        /// <summary>
        /// Fills the region placeholder of the localized policy URL from the configured locale.
        /// </summary>
        public static string LoadPrivacyPolicy()
        {
            return GetLocalizationUrl("http://www.devicemaker.example/#COUNTRY_CODE#/terms/privacy/")
                     ?? "http://www.devicemaker.example/privacy/";
        }

        /// <summary>
        /// Returns the cached code when it is usable and was fetched no more than 60,000 ms ago.
        /// Duration makes the age absolute, so a clock moved backwards is measured by magnitude
        /// too. Otherwise it waits up to 5 seconds for a fresh lookup; on timeout or exception the
        /// previous cache, possibly empty, is returned.
        /// </summary>
        public static string GetGeolocationCountryCode()
        {
            try
            {
                if (!string.IsNullOrEmpty(_geolocationCountryCodeCache) &&
                    _geolocationCountryCodeCache.ToLower() != "unknown")
                {
                    var utcTimeNow = DateTime.UtcNow;
                    var timeSpan = utcTimeNow.Subtract(_geolocationCountryCodeCacheLastSuccessDate);
                    timeSpan = timeSpan.Duration();
                    if (timeSpan.TotalMilliseconds <= 1000 * 60)
                    {
                        return _geolocationCountryCodeCache;
                    }
                }

                Task<GeoLocation> repTask = GeoLocation.CheckAsync();
                // Waiting with a timeout only stops waiting; the lookup task keeps running and its
                // result is dropped.
                if (!repTask.Wait(GeoLocationCheckTaskTimeoutInMilli))
                {
                    Log.Error("GeoLocation.CheckAsync failed!");
                    return _geolocationCountryCodeCache;
                }

                // An unknown result is stored too, but the check above makes the next call look it
                // up again.
                _geolocationCountryCodeCache = repTask.Result.CountryCode;
                _geolocationCountryCodeCacheLastSuccessDate = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
            }

            return _geolocationCountryCodeCache;
        }
        /// <summary>
        /// Within each hive the 32-bit view wins when both have the value. The break only leaves
        /// the view loop, so a value found under HKLM replaces one found under HKCU. Returns null
        /// if no combination has a non-empty value.
        /// </summary>
        public static string getRegistryValue(string kEYPATH, string kEYNAME)
        {
            string result = null;
            RegistryHive[] oHives = { RegistryHive.CurrentUser, RegistryHive.LocalMachine };
            RegistryView[] oViews = { RegistryView.Registry32, RegistryView.Registry64 };

            foreach (RegistryHive oHive in oHives)
            {
                foreach (RegistryView oView in oViews)
                {
                    RegistryKey uninstallBase = null;
                    RegistryKey oRegKey = null;
                    try
                    {
                        oRegKey = RegistryKey.OpenBaseKey(oHive, oView);
                        uninstallBase = oRegKey.OpenSubKey(kEYPATH);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    if (oRegKey == null || uninstallBase == null)
                    {
                        continue;
                    }
                    try
                    {
                        // A missing value makes GetValue return null and ToString throw, which the
                        // catch turns into trying the next view.
                        string value = uninstallBase.GetValue(kEYNAME).ToString();
                        if (string.IsNullOrEmpty(value)) continue;
                        result = value;
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    break;
                }
            }
            return result;
        }
        /// <summary>
        /// Returns null only if the key opens in no combination. Each combination that opens adds
        /// an HK:...|system:... header followed by the recursive dump of the key.
        /// </summary>
        public static string getRegistryAllValue(string kEYPATH)
        {
            string result = null;
            RegistryHive[] oHives = { RegistryHive.CurrentUser, RegistryHive.LocalMachine };
            RegistryView[] oViews = { RegistryView.Registry32, RegistryView.Registry64 };

            foreach (RegistryHive oHive in oHives)
            {
                foreach (RegistryView oView in oViews)
                {
                    RegistryKey restrictBase = null;
                    RegistryKey oRegKey = null;
                    try
                    {
                        oRegKey = RegistryKey.OpenBaseKey(oHive, oView);
                        restrictBase = oRegKey.OpenSubKey(kEYPATH);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    if (oRegKey == null || restrictBase == null)
                    {
                        continue;
                    }
                    result += "HK:" + oHive.ToString() + "|system:" + oView.ToString() + " " + "\r\n";
                    OutputRegKey(restrictBase, ref result);
                }
            }
            return result;
        }
        /// <summary>
        /// Writes a Path line and a Key/value line for each non-null value of this key only, not of
        /// its subkeys; a key with no values gives an empty string.
        /// </summary>
        private static string processValueNames(RegistryKey Key)
        {
            string[] ValueNames = Key.GetValueNames();
            string result = "";
            if (ValueNames == null || ValueNames.Length == 0)
                return result;
            foreach (string ValueName in ValueNames)
            {
                object val = Key.GetValue(ValueName);
                if (val != null)
                {
                    result += "Path:" + Key.Name + "\r\n" + "Key: " + ValueName + " value: " + val.ToString() + "\r\n";
                }
            }
            return result;
        }
        /// <summary>
        /// Walks depth-first, writing all subkeys before the key's own values, so leaves come first
        /// in the text. Any failure is swallowed, keeping the text added before it; a subkey that
        /// OpenSubKey returns as null throws inside the recursive call and is swallowed there.
        /// </summary>
        private static void OutputRegKey(RegistryKey Key, ref string result)
        {
            try
            {
                string[] SubKeys = Key.GetSubKeyNames();
                if (SubKeys == null || SubKeys.Length == 0)
                {
                    result += processValueNames(Key);
                    return;
                }
                foreach (string SubKey in SubKeys)
                {
                    using (RegistryKey SubKeyRegistryKey = Key.OpenSubKey(SubKey))
                    {
                        OutputRegKey(SubKeyRegistryKey, ref result);
                    }
                }

                result += processValueNames(Key);
            }
            catch (Exception)
            {
                // ignored
            }
        }
        /// <summary>
        /// The two listed Spanish locales map to latam. Any other locale contributes its last two
        /// characters, e.g. en_US gives US, which replaces the placeholder. A locale shorter than
        /// two characters makes Substring throw.
        /// </summary>
        private static string GetLocalizationUrl(string baseUrl)
        {
            var countryCode = LocaleManager.GetLocaleFromConfig();
            if (countryCode.Equals("es_LA") || countryCode.Equals("es_US"))
            {
                countryCode = "latam"; //for Latam region
            }
            else
            {
                countryCode = countryCode.Substring(countryCode.Length - 2);
            }
            return baseUrl.Replace("#COUNTRY_CODE#", countryCode);
        }
    }
}
