using System;
using System.Collections.Generic;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Orbit
{
    internal abstract class PartnerListener : Server.IMessageListener
    {
        /// <summary>
        /// The native ids of these messages are not in the code here.
        /// </summary>
        public enum MessageId
        {
            GetUserTokenIsReadyMessage,
            GetUserTokenMessage
        }

        public static readonly int[] MessageIds =
        {
            (int)MessageId.GetUserTokenIsReadyMessage,
            (int)MessageId.GetUserTokenMessage
        };

        public IEnumerable<int> GetMessageIDs()
        {
            return MessageIds;
        }

        public bool OnMessageReceive(int messageId, Server.ITransfer transfer)
        {
            var ret = true;

            switch (messageId)
            {
                case (int)MessageId.GetUserTokenIsReadyMessage:
                    OnReceiveGetUserTokenIsReadyMessage(transfer);
                    break;
                case (int)MessageId.GetUserTokenMessage:
                    OnReceiveGetUserTokenMessage(transfer);
                    break;
                default:
                    ret = false;
                    break;
            }

            return ret;
        }

        public PartnerListener SetAccount(Account account)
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
                Logger.GetInstance(typeof(PartnerListener)).Error(ex.ToString());
            }
            return ret;
        }

        public PartnerListener SetAccount(string accountId, string accountToken)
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
                Logger.GetInstance(typeof(PartnerListener)).Error(ex.ToString());
            }
            return ret;
        }

        protected abstract void OnReceiveGetUserTokenIsReadyMessage(Server.ITransfer transfer);
        protected abstract void OnReceiveGetUserTokenMessage(Server.ITransfer transfer);
        protected abstract PartnerListener OnSetAccount(Account account);
        protected abstract PartnerListener OnSetAccount(string accountId, string accountToken);
    }
}
