/*
 * Offers store search autocomplete plus chained configuration setters over protected abstract
 * hooks supplied by a subclass. Each public method checks or normalises its input, calls the
 * matching hook, and logs and absorbs any exception from it. Setters return the manager the hook
 * hands back, so calls can be chained. They fall back to the current instance on blank input or
 * failure. Autocomplete never throws to the caller; it reports through the Status of the result
 * instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Store
{
    internal abstract class SearchManager
    {
        protected abstract Task<AutoCompleteResult> OnGetAutoCompleteCandidatesAsync(string keyword);

        protected abstract AutoCompleteResult OnGetAutoCompleteCandidates(string keyword);

        protected abstract SearchManager OnSetCountryCode(string countryCode);

        protected abstract SearchManager OnSetLocale(string iso639Locale);

        protected abstract SearchManager OnSetMediaType(MediaType mediaType);

        protected abstract SearchManager OnSetTargetPlatform(SearchManagerFactory.TargetPlatform targetPlatform);

        public async Task<AutoCompleteResult> GetAutoCompleteCandidatesAsync(string keyword)
        {
            // Built before the check, so both the blank-keyword path and the exception path return
            // an object with an empty, non-null Candidates list. Status is InvalidData for blank
            // input and Unknown after an exception.
            var result = new AutoCompleteResult();
            if (string.IsNullOrWhiteSpace(keyword))
            {
                result.Status = AutoCompleteStatus.InvalidData;
                return result;
            }

            try
            {
                result = await OnGetAutoCompleteCandidatesAsync(keyword).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SearchManager)).Error(e.ToString(), nameof(GetAutoCompleteCandidatesAsync));
            }

            return result;
        }

        public AutoCompleteResult GetAutoCompleteCandidates(string keyword)
        {
            // Blocking twin of the async method with the same checks and fallback.
            var result = new AutoCompleteResult();
            if (string.IsNullOrWhiteSpace(keyword))
            {
                result.Status = AutoCompleteStatus.InvalidData;
                return result;
            }

            try
            {
                result = OnGetAutoCompleteCandidates(keyword);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SearchManager)).Error(e.ToString(), nameof(GetAutoCompleteCandidates));
            }

            return result;
        }

        public SearchManager SetCountryCode(string countryCode)
        {
            if (string.IsNullOrWhiteSpace(countryCode))
            {
                return this;
            }

            var manager = this;
            try
            {
                // Upper-cased with the invariant culture, so through this wrapper the hook always
                // gets e.g. "US" for "us", whatever the machine's culture.
                manager = OnSetCountryCode(countryCode.ToUpperInvariant());
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SearchManager)).Error(e.ToString(), nameof(SetCountryCode));
            }

            return manager;
        }

        public SearchManager SetLocale(string iso639Locale)
        {
            if (string.IsNullOrWhiteSpace(iso639Locale))
            {
                return this;
            }

            var manager = this;
            try
            {
                // Only underscores are rewritten, e.g. "en_US" becomes "en-US". Case is passed
                // through unchanged.
                manager = OnSetLocale(iso639Locale.Replace("_", "-"));
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SearchManager)).Error(e.ToString(), nameof(SetLocale));
            }

            return manager;
        }

        public SearchManager SetMediaType(MediaType mediaType)
        {
            // The enum argument is not checked, so any MediaType value reaches the hook.
            var manager = this;
            try
            {
                manager = OnSetMediaType(mediaType);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SearchManager)).Error(e.ToString(), nameof(SetMediaType));
            }

            return manager;
        }

        public SearchManager SetTargetPlatform(SearchManagerFactory.TargetPlatform targetPlatform)
        {
            // As with SetMediaType, there is no input check; only a throwing hook leaves this
            // instance in place.
            var manager = this;
            try
            {
                manager = OnSetTargetPlatform(targetPlatform);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SearchManager)).Error(e.ToString(), nameof(SetTargetPlatform));
            }

            return manager;
        }

        public class AutoCompleteResult
        {
            /// <summary>
            /// Initialized to an empty list so callers can enumerate Candidates on the InvalidData
            /// and exception paths without a null check.
            /// </summary>
            public List<string> Candidates { get; set; } = new List<string>();

            public AutoCompleteStatus Status { get; set; }
        }

        public enum AutoCompleteStatus
        {
            Unknown,
            Ok,
            InvalidData,
            InvalidRequest,
            InvalidUri,
            InternetUnavailable,
            NetworkError,
            ServerError
        }

        /// <summary>
        /// Each Description holds the member's lower-case text form, e.g. Game with "game".
        /// </summary>
        public enum MediaType
        {
            [Description("all")] All,

            [Description("app")] App,

            [Description("game")] Game
        }
    }
}
