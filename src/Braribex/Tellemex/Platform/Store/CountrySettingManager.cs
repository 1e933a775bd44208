/*
 * Provides country settings and country registration. It defines an enum of registration outcomes,
 * a CountryInfo record, CountrySettings for lookups over a JsonObject, and an abstract manager
 * whose public methods forward to On... hooks. Every public method catches and logs exceptions.
 * List getters return an empty list instead of null, settings and URI getters return null, and
 * registration falls back to Unknown. Country codes are upper-cased with the invariant culture
 * before they reach the subclass, and blank codes are answered with InvalidCountry without calling
 * it.
 */
using System;
using System.Collections.Generic;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Json;
using System.Threading.Tasks;

namespace Braribex.Tellemex.Platform.Store
{
    internal abstract class CountrySettingManager
    {
        /* Public Enum */
        public enum RegisterStatus
        {
            /// <summary>
            /// Zero is the enum default, and it is also the result when a registration hook throws.
            /// </summary>
            Unknown = 0,
            Ok = 1,
            InvalidCountry = 2,
            InvalidUri = 3,
            NetworkError = 4,
            ServerError = 5
        };

        /* Public Class */
        public class CountryInfo
        {
            /* Public Properties */
            public string CountryCodeAlpha2 { get; set; }
            public string CountryName { get; set; }
        }

        /// <summary>
        /// A read-only view over a JSON object. A null object is accepted, and every accessor then
        /// returns its empty or default value.
        /// </summary>
        public class CountrySettings
        {
            /* Private Variables */
            private readonly JsonObject _data;

            /* Constructors */
            public CountrySettings(JsonObject data)
            {
                _data = data;
            }

            /* Public Methods */
            public ICollection<string> AllKeys()
            {
                ICollection<string> keys = null;
                try
                {
                    // A null object yields null here, which the return below turns into an empty
                    // list.
                    keys = _data?.AllKeys();
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(CountrySettings)).Error(e.ToString(), "AllKeys");
                }

                // Never returns null: both a null object and a failing key listing become an empty
                // list.
                return keys ?? new List<string>();
            }

            public string Get(string key, string defaultValue = null)
            {
                // A null, empty or whitespace key skips the lookup entirely and returns
                // defaultValue.
                if (string.IsNullOrWhiteSpace(key))
                {
                    return defaultValue;
                }

                string value = null;
                try
                {
                    // Tries the value as a string first, then as a JSON array, then as a JSON
                    // object, and stringifies whichever is found. If ParseString yields a non-null
                    // value, the array and object lookups are skipped.
                    value = _data?.ParseString(key, defaultValue) ?? _data?.ParseJsonArray(key)?.ToString() ?? _data?.ParseJsonObject(key)?.ToString();
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(CountrySettings)).Error(e.ToString(), "Get");
                }

                // Falls back to defaultValue when no lookup produced a value or an exception was
                // logged.
                return value ?? defaultValue;
            }

            public string GetCountryCode()
            {
                var countryCode = string.Empty;
                try
                {
                    // Reads the "c" key. A missing key gives null from Get, which the return turns
                    // into string.Empty.
                    countryCode = Get("c");
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(CountrySettings)).Error(e.ToString(), "GetCountryCode");
                }

                return countryCode ?? string.Empty;
            }

            public string GetLocale()
            {
                var locale = string.Empty;
                try
                {
                    // Reads the "defaultLocale" key. A missing value becomes string.Empty rather
                    // than null.
                    locale = Get("defaultLocale");
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(CountrySettings)).Error(e.ToString(), "GetLocale");
                }

                return locale ?? string.Empty;
            }

            public Uri GetServiceBaseUri(string serviceName)
            {
                // A missing key returns null without logging anything.
                if (!HasKey(serviceName))
                {
                    return null;
                }

                Uri uri = null;
                try
                {
                    // This constructor accepts only absolute URI strings. A value it cannot parse
                    // throws, and that exception is logged below, again giving null.
                    uri = new Uri(Get(serviceName));
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(CountrySettings)).Error(e.ToString(), "GetServiceBaseUri");
                }

                return uri;
            }

            public bool HasKey(string key)
            {
                bool exist = false;
                try
                {
                    // A null underlying object counts as the key being absent.
                    exist = _data?.HasKey(key) ?? false;
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(CountrySettings)).Error(e.ToString(), "HasKey");
                }

                return exist;
            }

            public override string ToString()
            {
                // Returns an empty string when there is no underlying object.
                return _data?.ToString() ?? string.Empty;
            }
        }

        /* Constructors */
        protected CountrySettingManager()
        {
        }

        /* Protected Methods */
        protected abstract Task<CountrySettings> OnGetCountrySettingsAsync();

        protected abstract Task<List<CountryInfo>> OnGetSupportedCountryListAsync();

        protected abstract Task<RegisterStatus> OnRegisterAsync(string countryCode);

        protected abstract CountrySettings OnGetCountrySettings();

        protected abstract Uri OnGetServerUri();

        protected abstract List<CountryInfo> OnGetSupportedCountryList();

        protected abstract RegisterStatus OnRegister(string countryCode);

        protected abstract CountrySettingManager OnSetAccount(Account account);

        protected abstract CountrySettingManager OnSetAccount(string accountId, string accountToken);

        /* Public Methods */
        public async Task<CountrySettings> GetCountrySettingsAsync()
        {
            CountrySettings settings = null;
            try
            {
                // A null result from the hook and an exception both reach the caller as null.
                settings = await OnGetCountrySettingsAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(CountrySettingManager)).Error(e.ToString(), "GetCountrySettingsAsync");
            }

            return settings;
        }

        public async Task<List<CountryInfo>> GetSupportedCountryListAsync()
        {
            List<CountryInfo> countryList = null;
            try
            {
                countryList = await OnGetSupportedCountryListAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(CountrySettingManager)).Error(e.ToString(), "GetSupportedCountryListAsync");
            }

            // Both a null result and a failure become an empty list, so callers can iterate
            // without a null check but cannot tell a failure from an empty country list.
            return countryList ?? new List<CountryInfo>();
        }

        public async Task<RegisterStatus> RegisterAsync(string countryCode)
        {
            if (string.IsNullOrWhiteSpace(countryCode))
            {
                // A blank code short-circuits to InvalidCountry, and the subclass is never called.
                return RegisterStatus.InvalidCountry;
            }

            RegisterStatus status = RegisterStatus.Unknown;
            try
            {
                // Upper-casing uses the invariant culture, so "us" reaches OnRegisterAsync as "US"
                // whatever the current culture is.
                status = await OnRegisterAsync(countryCode.ToUpperInvariant()).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(CountrySettingManager)).Error(e.ToString(), "RegisterAsync");
            }

            // If the hook throws, the status stays Unknown. Statuses such as NetworkError or
            // ServerError can only come from the subclass.
            return status;
        }

        public CountrySettings GetCountrySettings()
        {
            CountrySettings settings = null;
            try
            {
                // This is the blocking counterpart of GetCountrySettingsAsync and gives the same
                // null on failure.
                settings = OnGetCountrySettings();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(CountrySettingManager)).Error(e.ToString(), "GetCountrySettings");
            }

            return settings;
        }

        public Uri GetServerUri()
        {
            Uri uri = null;
            try
            {
                // Null here means either that the subclass had no URI or that it threw.
                uri = OnGetServerUri();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(CountrySettingManager)).Error(e.ToString(), "GetServerUri");
            }

            return uri;
        }

        public List<CountryInfo> GetSupportedCountryList()
        {
            List<CountryInfo> countryList = null;
            try
            {
                countryList = OnGetSupportedCountryList();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(CountrySettingManager)).Error(e.ToString(), "GetSupportedCountryList");
            }

            // Uses the same empty-list fallback as the async variant.
            return countryList ?? new List<CountryInfo>();
        }

        public RegisterStatus Register(string countryCode)
        {
            if (string.IsNullOrWhiteSpace(countryCode))
            {
                return RegisterStatus.InvalidCountry;
            }

            RegisterStatus status = RegisterStatus.Unknown;
            try
            {
                // The code is normalized the same way as in RegisterAsync, so both paths hand the
                // subclass an upper-case code.
                status = OnRegister(countryCode.ToUpperInvariant());
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(CountrySettingManager)).Error(e.ToString(), "Register");
            }

            return status;
        }

        public CountrySettingManager SetAccount(Account account)
        {
            if (account == null)
            {
                // A null account leaves this manager unchanged, so calls can still be chained.
                return this;
            }

            CountrySettingManager manager = this;
            try
            {
                // The hook may return a different manager than this one. If it throws, the current
                // manager is returned instead.
                manager = OnSetAccount(account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(CountrySettingManager)).Error(e.ToString(), "SetAccount");
            }

            return manager;
        }

        public CountrySettingManager SetAccount(string accountId, string accountToken)
        {
            // Both the id and the token must be non-blank. Otherwise the manager is returned
            // without any account change.
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }

            CountrySettingManager manager = this;
            try
            {
                manager = OnSetAccount(accountId, accountToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(CountrySettingManager)).Error(e.ToString(), "SetAccount");
            }

            return manager;
        }
    }
}
