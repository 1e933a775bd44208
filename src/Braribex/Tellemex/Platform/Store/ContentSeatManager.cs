/*
 * Defines the template for listing and clearing the content seats of an app, with each seat
 * carried as a ContentSeatInfo. Every public method first screens its arguments, then delegates to
 * the matching abstract On... hook. Any exception from the hook is logged and replaced by a
 * neutral value: false, null, or the current manager. The sync and async variants call separate
 * hooks, so a subclass has to implement both.
 */
using System;
using System.Collections.Generic;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Vita.Core.Log;
using System.Threading.Tasks;

namespace Braribex.Tellemex.Platform.Store
{
    internal abstract class ContentSeatManager
    {
        /// <summary>
        /// Plain data holder for one seat. The base class only passes it between caller and
        /// subclass and never reads its properties, so their meaning is defined by the subclass
        /// that fills them.
        /// </summary>
        public class ContentSeatInfo
        {
            /* Public Properties */
            public string AppId { get; set; }
            public string HmdId { get; set; }
            public string InstallId { get; set; }
            public long InstallTime { get; set; }
        }

        /* Constructors */
        protected ContentSeatManager()
        {
        }

        /* Protected Methods */
        protected abstract Task<bool> OnClearSeatAsync(ContentSeatInfo seat);

        protected abstract Task<List<ContentSeatInfo>> OnGetContentSeatListAsync(string appId);

        protected abstract bool OnClearSeat(ContentSeatInfo seat);

        protected abstract List<ContentSeatInfo> OnGetContentSeatList(string appId);

        protected abstract ContentSeatManager OnSetAccount(Account account);

        protected abstract ContentSeatManager OnSetAccount(string accountId, string accountToken);

        /* Public Methods */
        public async Task<bool> ClearSeatAsync(ContentSeatInfo seat)
        {
            // A null seat is rejected here, so OnClearSeatAsync can assume it always receives a
            // non-null argument.
            if (seat == null)
            {
                return false;
            }

            bool isSuccessful = false;
            try
            {
                // ConfigureAwait(false) lets the continuation run without the caller's
                // synchronization context. A hook that returns false and a hook that throws both
                // end as false, so callers cannot tell the two apart.
                isSuccessful = await OnClearSeatAsync(seat).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentSeatManager)).Error(e.ToString(), "ClearSeatAsync");
            }

            return isSuccessful;
        }

        public async Task<List<ContentSeatInfo>> GetContentSeatListAsync(string appId)
        {
            // A null, empty or whitespace app id returns null, which is also the result after an
            // exception. An empty list can therefore only come from the subclass itself.
            if (string.IsNullOrWhiteSpace(appId))
            {
                return null;
            }

            List<ContentSeatInfo> contentSeatList = null;
            try
            {
                contentSeatList = await OnGetContentSeatListAsync(appId).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentSeatManager)).Error(e.ToString(), "GetContentSeatListAsync");
            }

            return contentSeatList;
        }

        public bool ClearSeat(ContentSeatInfo seat)
        {
            if (seat == null)
            {
                return false;
            }

            bool isSuccessful = false;
            try
            {
                // This is the blocking counterpart of ClearSeatAsync: it uses the same null guard
                // and the same rule that any failure becomes false.
                isSuccessful = OnClearSeat(seat);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentSeatManager)).Error(e.ToString(), "ClearSeat");
            }

            return isSuccessful;
        }

        public List<ContentSeatInfo> GetContentSeatList(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return null;
            }

            List<ContentSeatInfo> contentSeatList = null;
            try
            {
                contentSeatList = OnGetContentSeatList(appId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentSeatManager)).Error(e.ToString(), "GetContentSeatList");
            }

            return contentSeatList;
        }

        public ContentSeatManager SetAccount(Account account)
        {
            // A null account leaves the manager unchanged and returns it, so calls can still be
            // chained.
            if (account == null)
            {
                return this;
            }

            ContentSeatManager manager = this;
            try
            {
                // OnSetAccount may return this or a different manager, so callers should keep the
                // returned instance. If the hook throws, the original manager is returned instead.
                manager = OnSetAccount(account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentSeatManager)).Error(e.ToString(), "SetAccount");
            }

            return manager;
        }

        public ContentSeatManager SetAccount(string accountId, string accountToken)
        {
            // Both the id and the token must be non-blank. If either is blank, no account change
            // is attempted and this manager is returned as is.
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }

            ContentSeatManager manager = this;
            try
            {
                manager = OnSetAccount(accountId, accountToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentSeatManager)).Error(e.ToString(), "SetAccount");
            }

            return manager;
        }
    }
}
