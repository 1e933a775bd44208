/*
 * Base listener for the DLC-readiness request. It claims one message id and hands that message to
 * a subclass hook. Subclasses can also bind an account, given either as an object or as an id and
 * token pair.
 */
using System;
using System.Collections.Generic;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Orbit
{
    internal abstract class UserDlcListener : Server.IMessageListener
    {
        public enum MessageId
        {
            /// <summary>
            /// MessageProxy refuses this listener if any other registered listener also claims this
            /// id.
            /// </summary>
            GetDlcIsReady = 300000
        }

        public static readonly int[] MessageIds =
        {
            (int)MessageId.GetDlcIsReady
        };

        public IEnumerable<int> GetMessageIDs()
        {
            return MessageIds;
        }

        /// <summary>
        /// Returns true for the known id, which ends the proxy's search for a handler. The default
        /// branch returns false and is reached only on a direct call with another id, since the
        /// proxy checks the id list first.
        /// </summary>
        public bool OnMessageReceive(int messageId, Server.ITransfer transfer)
        {
            var ret = true;

            switch (messageId)
            {
                case (int)MessageId.GetDlcIsReady:
                {
                    OnReceiveGetDlcIsReadyMessage(transfer);
                    break;
                }
                default:
                    ret = false;
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Returns whatever OnSetAccount gives, which may be a different listener, so callers
        /// should keep the returned value. A null account, or an exception (which is logged),
        /// returns this unchanged.
        /// </summary>
        public UserDlcListener SetAccount(Account account)
        {
            if (account == null)
            {
                return this;
            }
            var ret = this;
            try
            {
                ret = OnSetAccount(account);
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(UserProfileListener)).Error(ex.ToString());
            }
            return ret;
        }

        /// <summary>
        /// A null or blank id or token returns this unchanged, as does an exception from the hook.
        /// </summary>
        public UserDlcListener SetAccount(string accountId, string accountToken)
        {
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }
            var ret = this;
            try
            {
                ret = OnSetAccount(accountId, accountToken);
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(UserProfileListener)).Error(ex.ToString());
            }
            return ret;
        }

        protected abstract void OnReceiveGetDlcIsReadyMessage(Server.ITransfer transfer);
        protected abstract UserDlcListener OnSetAccount(Account account);
        protected abstract UserDlcListener OnSetAccount(string accountId, string accountToken);
    }
}
