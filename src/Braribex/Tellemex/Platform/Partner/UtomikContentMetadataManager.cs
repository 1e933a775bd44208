/*
 * Defines an abstract base that fetches an app list and per-app content metadata, in both async
 * and blocking forms, through protected abstract hooks that a subclass implements. Each public
 * fetch defaults the sync type to full sync and calls its hook inside a try/catch. On an exception
 * it logs the error under the public method's name and returns a freshly built result with an
 * empty list, so callers must check Status and the list contents rather than expect exceptions.
 * The account and locale setters reject null or blank input before the hooks run.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Globalization;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Vita.Core.Log;
using static Braribex.Tellemex.Platform.Identity.ServiceManagerFactory;

namespace Braribex.Tellemex.Platform.Partner
{
    internal abstract class UtomikContentMetadataManager : IIdentifiable
    {
        public class UtomikContentMetadataInfo
        {
            /// <summary>
            /// Passed to the constructor of Title below, so an item with no supplied title starts
            /// from this text.
            /// </summary>
            public const string DefaultTitle = "[UNKNOWN TITLE]";

            public string Id { get; set; } = string.Empty;

            /// <summary>
            /// Starts from a null URI, so consumers must cope with a missing image.
            /// </summary>
            public MultilingualItem<Uri> ImageUri { get; set; } = new MultilingualItem<Uri>(null);

            public string Slug { get; set; } = string.Empty;

            public MultilingualItem<string> Title { get; set; } = new MultilingualItem<string>(DefaultTitle);
        }

        public class GetAppListResult
        {
            /// <summary>
            /// Left at 0 in the fallback result returned after a failed call.
            /// </summary>
            public long CheckedTimeInMilli { get; set; }

            public ResultStatus Status { get; set; }

            public List<string> AppList { get; set; } = new List<string>();
        }

        public class GetContentMetadataListResult
        {
            public long CheckedTimeInMilli { get; set; }

            public ResultStatus Status { get; set; }

            public List<UtomikContentMetadataInfo> ContentMetadataList { get; set; } = new List<UtomikContentMetadataInfo>();
        }

        public Task<GetAppListResult> GetAppListAsync()
        {
            return GetAppListAsync(SyncType.FullSync);
        }

        public async Task<GetAppListResult> GetAppListAsync(SyncType syncType)
        {
            // Fallback returned if the hook throws: an empty AppList and a CheckedTimeInMilli of
            // 0. A null returned by the hook replaces it and reaches the caller unchanged.
            var result = new GetAppListResult();

            try
            {
                // ConfigureAwait(false) lets the rest of the method resume off the caller's
                // synchronization context. The metadata variant below awaits without it.
                result = await OnGetAppListAsync(syncType).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // The logger is keyed to this base type rather than the concrete subclass. The
                // second argument records which public entry point failed.
                Logger.GetInstance(typeof(UtomikContentMetadataManager)).Error(e.ToString(), "GetAppListAsync");
            }

            return result;
        }

        public Task<GetContentMetadataListResult> GetContentMetadataListAsync(List<string> applicationIds)
        {
            return GetContentMetadataListAsync(SyncType.FullSync, applicationIds);
        }

        public async Task<GetContentMetadataListResult> GetContentMetadataListAsync(SyncType syncType, List<string> applicationIds)
        {
            // Same fallback as the app list: an empty ContentMetadataList when the hook throws.
            var result = new GetContentMetadataListResult();

            try
            {
                // applicationIds goes to the hook unchecked, so null or empty handling is left to
                // the subclass.
                result = await OnGetContentMetadataListAsync(syncType, applicationIds);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UtomikContentMetadataManager)).Error(e.ToString(), "GetContentMetadataListAsync");
            }

            return result;
        }

        public GetAppListResult GetAppList()
        {
            return GetAppList(SyncType.FullSync);
        }

        /// <summary>
        /// Blocking counterpart of GetAppListAsync with the same catch-log-fallback behaviour.
        /// </summary>
        public GetAppListResult GetAppList(SyncType syncType)
        {
            var result = new GetAppListResult();

            try
            {
                result = OnGetAppList(syncType);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UtomikContentMetadataManager)).Error(e.ToString(), "GetAppList");
            }

            return result;
        }

        public GetContentMetadataListResult GetContentMetadataList(List<string> applicationIds)
        {
            return GetContentMetadataList(SyncType.FullSync, applicationIds);
        }

        /// <summary>
        /// Blocking counterpart of the async metadata fetch; a thrown exception yields an empty
        /// list here as well.
        /// </summary>
        public GetContentMetadataListResult GetContentMetadataList(SyncType syncType, List<string> applicationIds)
        {
            var result = new GetContentMetadataListResult();

            try
            {
                result = OnGetContentMetadataList(syncType, applicationIds);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UtomikContentMetadataManager)).Error(e.ToString(), "GetContentMetadataList");
            }

            return result;
        }

        public IIdentifiable SetAccount(Account account)
        {
            // A null account is a no-op and never reaches the hook.
            if (account == null)
            {
                return this;
            }
            
            // Starting from this means a hook that throws leaves the caller holding the unchanged
            // manager. The hook's return type implements IIdentifiable, so its result fits here
            // too.
            var result = (IIdentifiable)this;

            try
            {
                result = OnSetAccount(account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UtomikContentMetadataManager)).Error(e.ToString(), "SetAccount");
            }
            
            return result;
        }

        public IIdentifiable SetAccount(string accountId, string accountToken)
        {
            // If either the id or the token is null, empty or whitespace, nothing is applied. For
            // example, ("abc", " ") returns this without calling the hook.
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }

            var result = (IIdentifiable)this;

            try
            {
                result = OnSetAccount(accountId, accountToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UtomikContentMetadataManager)).Error(e.ToString(), "SetAccount");
            }

            return result;
        }

        /// <summary>
        /// Returns the concrete manager type so that calls can be chained. Unlike the other entry
        /// points, there is no try/catch, so exceptions from OnSetLocale reach the caller.
        /// </summary>
        public UtomikContentMetadataManager SetLocale(string iso639Locale)
        {
            if (string.IsNullOrWhiteSpace(iso639Locale))
            {
                return this;
            }
            
            return OnSetLocale(iso639Locale);
        }

        /************************************
         * protected method
         ************************************/
        /********************
         * call at sub class overriding method "OnGetAppListAsync"
         ********************/
        protected abstract Task<GetAppListResult> OnGetAppListAsync(SyncType syncType);

        /********************
         * call at sub class overriding method "OnGetContentMetadataListAsync"
         ********************/
        protected abstract Task<GetContentMetadataListResult> OnGetContentMetadataListAsync(SyncType syncType, List<string> applicationIds);

        /********************
         * call at sub class overriding method "OnGetAppList"
         ********************/
        protected abstract GetAppListResult OnGetAppList(SyncType syncType);

        /********************
         * call at sub class overriding method "OnGetContentMetadataList"
         ********************/
        protected abstract GetContentMetadataListResult OnGetContentMetadataList(SyncType syncType, List<string> applicationIds);

        /// <summary>
        /// Overrides return the manager to be handed back through the public SetAccount. Any
        /// exception they throw is caught and logged there.
        /// </summary>
        protected abstract UtomikContentMetadataManager OnSetAccount(Account account);

        protected abstract UtomikContentMetadataManager OnSetAccount(string accountId, string accountToken);

        /// <summary>
        /// Receives only non-blank locale strings, because SetLocale filters the rest.
        /// </summary>
        protected abstract UtomikContentMetadataManager OnSetLocale(string iso639);
    }
}
