/*
 * Defines the abstract template for loading an app's list of sub-app IDs, with an account binding
 * step. Load calls pass the app ID and a nested SyncType to a subclass hook. Both the task-based
 * and blocking forms hand back a non-null ContentDescendantInfo: a thrown exception or a null from
 * the hook yields an empty instance. SetAccount returns the hook's manager, or this instance on
 * rejected input or failure.
 */
using Braribex.Tellemex.Platform.Identity;
using Braribex.Vita.Core.Log;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Braribex.Tellemex.Platform.Store
{
    abstract class ContentDescendantManager
    {
        protected abstract Task<ContentDescendantInfo> OnLoadContentDescendantAsync(string appId, SyncType syncType);
        protected abstract ContentDescendantInfo OnLoadContentDescendant(string appId, SyncType syncType);
        protected abstract ContentDescendantManager OnSetAccount(Account account);
        protected abstract ContentDescendantManager OnSetAccount(string accountId, string accountToken);

        public enum SyncType
        {
            /// <summary>
            /// This SyncType is nested here and is separate from the ServiceManagerFactory.SyncType
            /// used by the other managers; the single-argument Load overloads pass FullSync.
            /// </summary>
            UseCache,
            FullSync
        }

        public class ContentDescendantInfo
        {
            private string _appId;
            private List<string> _subAppList = new List<string>();
            /// <summary>
            /// The setter ignores null, empty or whitespace values, so once AppId is set it cannot
            /// be cleared; before any valid assignment it is null.
            /// </summary>
            public string AppId
            {
                get => _appId;
                set
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _appId = value;
                    }
                }
            }

            public List<string> SubAppList
            {
                get => _subAppList;
                // Assigning null is ignored and the current list is kept; since the field starts
                // as an empty list, SubAppList is never null.
                set
                {
                    if (null != value)
                    {
                        _subAppList = value;
                    }
                }
            }
        }

        public Task<ContentDescendantInfo> LoadContentDescendantAsync(string appId)
        {
            return LoadContentDescendantAsync(appId, SyncType.FullSync);
        }

        /// <summary>
        /// appId is not validated here; it goes to the hook as given.
        /// </summary>
        public async Task<ContentDescendantInfo> LoadContentDescendantAsync(string appId, SyncType syncType)
        {
            var result = new ContentDescendantInfo();
            try
            {
                result = await OnLoadContentDescendantAsync(appId, syncType).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(ContentDescendantManager)).Error(ex.ToString(), "LoadContentDescendantAsync");
            }
            // The ?? covers a hook that returns null as well as the exception path, so callers can
            // read SubAppList without a null check.
            return result ?? new ContentDescendantInfo();
        }

        public ContentDescendantInfo LoadContentDescendant(string appId)
        {
            return LoadContentDescendant(appId, SyncType.FullSync);
        }

        public ContentDescendantInfo LoadContentDescendant(string appId, SyncType syncType)
        {
            var result = new ContentDescendantInfo();
            try
            {
                result = OnLoadContentDescendant(appId, syncType);
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(ContentDescendantManager)).Error(ex.ToString(), "LoadContentDescendant");
            }
            return result ?? new ContentDescendantInfo();
        }

        public ContentDescendantManager SetAccount(Account account)
        {
            if (account == null)
            {
                return this;
            }

            var result = this;
            try
            {
                result = OnSetAccount(account);
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(ContentDescendantManager)).Error(ex.ToString(), "SetAccount");
            }
            return result;
        }

        public ContentDescendantManager SetAccount(string accountId, string accountToken)
        {
            // Only the ID is checked here; a blank or null token still reaches the hook, whereas
            // the other managers' SetAccount requires both to be non-blank.
            if (string.IsNullOrWhiteSpace(accountId))
            {
                return this;
            }

            var result = this;
            try
            {
                result = OnSetAccount(accountId, accountToken);
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(ContentDescendantManager)).Error(ex.ToString(), "SetAccount");
            }
            return result;
        }
    }
}
