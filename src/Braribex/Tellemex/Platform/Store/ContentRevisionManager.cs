using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;
using Braribex.Vita.Core.Log;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Abstract loader of an account's content revisions. The public wrappers catch and log every
    /// exception from the On* methods, so callers get an empty list or the current instance rather
    /// than an exception.
    /// </summary>
    internal abstract class ContentRevisionManager
    {
        /// <summary>
        /// Content revision information class
        /// </summary>
        public class ContentRevisionInfo
        {
            /// <summary>
            /// Every setter below ignores invalid input and keeps the earlier value. AppId stays
            /// null until a non-blank id is set, and AppBranch and InternalFilesUrl start empty.
            /// AppVersion stays 0 because 0 and negatives are rejected, and SubAppList stays null
            /// until a non-null list is set.
            /// </summary>
            private string _appId;
            private string _appBranch = string.Empty;
            private string _internalFilesUrl = string.Empty;
            private long _appVersion;
            private List<ContentRevisionInfo> _subAppList;

            /// <value>The content revision information's application id</value>
            public string AppId
            {
                set
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _appId = value;
                    }
                }
                get { return _appId; }
            }

            /// <value>The content revision information's application branch</value>
            public string AppBranch
            {
                set
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _appBranch = value;
                    }
                }
                get { return _appBranch; }
            }

            /// <value>The content revision information's application version</value>
            public long AppVersion
            {
                set
                {
                    if (value > 0)
                    {
                        _appVersion = value;
                    }
                }
                get { return _appVersion; }
            }

            /// <value>The content revision information's internal files URL</value>
            public string InternalFilesUrl
            {
                set
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _internalFilesUrl = value;
                    }
                }
                get { return _internalFilesUrl; }
            }

            /// <value>The content revision information's sub-app list</value>
            public List<ContentRevisionInfo> SubAppList
            {
                set
                {
                    if (null != value)
                    {
                        _subAppList = value;
                    }
                }
                get { return _subAppList; }
            }
        }

        /// <summary>
        /// Content revision sync type.
        /// </summary>
        public enum SyncType
        {
            /// <summary>
            /// UseCache is 0, so an unset SyncType field means UseCache. The parameterless loaders
            /// pass DiffSync explicitly.
            /// </summary>
            UseCache,
            FullSync,
            DiffSync,
        }

        /// <summary>
        /// Never null after construction, because the constructor replaces null with an empty list.
        /// </summary>
        protected List<ContentRevisionInfo> ContentRevisions;

        /// <summary>
        /// Load the list of content revision from cache or server in async.
        /// </summary>
        /// <returns>the list of content revision</returns>
        public Task<List<ContentRevisionInfo>> LoadContentRevisionListAsync()
        {
            return LoadContentRevisionListAsync(SyncType.DiffSync);
        }

        /// <summary>
        /// Load the list of content revision from cache or server of specified type in async.
        /// </summary>
        /// <param name="syncType">the type of content revision that you need</param>
        /// <returns>the list of content revision</returns>
        public async Task<List<ContentRevisionInfo>> LoadContentRevisionListAsync(SyncType syncType)
        {
            // Both a failure and a null result come back as an empty list. Only the log tells them
            // apart from an account with no content.
            var contentRevisionList = new List<ContentRevisionInfo>();
            try
            {
                // ConfigureAwait(false) lets the rest of this method run without returning to the
                // Windows Forms UI context.
                contentRevisionList = await OnLoadContentRevisionListAsync(syncType).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentRevisionManager)).Error(e.ToString(), "LoadContentRevisionListAsync");
            }
            return contentRevisionList ?? new List<ContentRevisionInfo>();
        }

        #region open api

        protected ContentRevisionManager(List<ContentRevisionInfo> contentRevisions)
        {
            ContentRevisions = (null != contentRevisions) ? contentRevisions : new List<ContentRevisionInfo>();
        }

        /// <summary>
        /// Load the list of content revision from cache or server.
        /// </summary>
        /// <returns>the list of content revision</returns>
        public List<ContentRevisionInfo> LoadContentRevisionList()
        {
            return LoadContentRevisionList(SyncType.DiffSync);
        }

        /// <summary>
        /// Load the list of content revision from cache or server of specified type.
        /// </summary>
        /// <param name="syncType">the type of content revision that you need</param>
        /// <returns>the list of content revision</returns>
        public List<ContentRevisionInfo> LoadContentRevisionList(SyncType syncType)
        {
            var contentRevisionList = new List<ContentRevisionInfo>();
            try
            {
                contentRevisionList = OnLoadContentRevisionList(syncType);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentRevisionManager)).Error(e.ToString(), "LoadContentRevisionList");
            }
            return contentRevisionList ?? new List<ContentRevisionInfo>();
        }

        /// <summary>
        /// Set specified account.
        /// </summary>
        /// <param name="account">specified account</param>
        /// <returns>the specified instance of ContentRevisionManager</returns>
        public ContentRevisionManager SetAccount(Account account)
        {
            // A null account returns this without calling OnSetAccount.
            if (null == account)
            {
                return this;
            }

            ContentRevisionManager instance = this;
            try
            {
                // OnSetAccount may return another instance or null, and that result is passed on
                // as is. On an exception, this is returned.
                instance = OnSetAccount(account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentRevisionManager)).Error(e.ToString(), "SetAccount");
            }
            return instance;
        }

        /// <summary>
        /// Set specified account.
        /// </summary>
        /// <param name="accountId">specified account id</param>
        /// <param name="accountToken">specified account token</param>
        /// <returns>the specified instance of ContentRevisionManager</returns>
        public ContentRevisionManager SetAccount(string accountId, string accountToken)
        {
            // Both id and token must be non-blank, otherwise OnSetAccount is skipped and this is
            // returned.
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }

            ContentRevisionManager instance = this;
            try
            {
                instance = OnSetAccount(accountId, accountToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentRevisionManager)).Error(e.ToString(), "SetAccount");
            }
            return instance;
        }

        #endregion

        #region abstract methods

        protected abstract Task<List<ContentRevisionInfo>> OnLoadContentRevisionListAsync(SyncType syncType);

        protected abstract List<ContentRevisionInfo> OnLoadContentRevisionList(SyncType syncType);

        protected abstract ContentRevisionManager OnSetAccount(Account account);

        protected abstract ContentRevisionManager OnSetAccount(string accountId, string accountToken);

        #endregion
    }
}
