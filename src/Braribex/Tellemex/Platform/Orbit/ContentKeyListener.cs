/*
 * Base for the listener that serves content-key requests: licenses, public keys and wrapped keys.
 * OnMessageReceive maps the five advertised IDs onto three abstract handlers. The two SetAccount
 * overloads attach account data through subclass hooks. Both wrappers ignore empty input and log
 * instead of throwing when the subclass fails, and in those cases they return the listener itself
 * so that calls can be chained.
 */
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Identity;
using System;
using System.Collections.Generic;
using System.IO.Compression;

namespace Braribex.Tellemex.Platform.Orbit
{
    internal abstract class ContentKeyListener : Server.IMessageListener
    {
        public enum MessageId
        {
            License = 142,
            License2 = 143,
            WrapKey = 161,
            WrapKeyForce = 162,
            PublicKey = 166,
        }
        public static readonly int[] MessageIds = {(int)MessageId.License, (int)MessageId.License2, (int)MessageId.PublicKey, (int)MessageId.WrapKey, (int)MessageId.WrapKeyForce};
        protected abstract void OnReceiveLicenseMessage(Server.ITransfer transfer);
        protected abstract void OnReceivePublicKeyMessage(Server.ITransfer transfer);
        protected abstract void OnReceiveWrapKeyMessage(Server.ITransfer transfer);

        #region Implementation of IMessageListener

        public IEnumerable<int> GetMessageIDs()
        {
            return MessageIds;
        }

        public bool OnMessageReceive(int messageId, Server.ITransfer transfer)
        {
            var result = true;
            switch (messageId)
            {
                // Both license IDs share one handler, and both wrap-key IDs share another. The
                // handlers receive only the transfer, so they cannot tell which ID of a pair
                // arrived.
                case (int) MessageId.License:
                case (int) MessageId.License2:
                    OnReceiveLicenseMessage(transfer);
                    break;
                case (int) MessageId.WrapKeyForce:
                case (int) MessageId.WrapKey:
                    OnReceiveWrapKeyMessage(transfer);
                    break;
                case (int) MessageId.PublicKey:
                    OnReceivePublicKeyMessage(transfer);
                    break;
                default:
                    result = false;
                    break;
            }
            return result;
        }
        #endregion

        public ContentKeyListener SetAccount(Account account)
        {
            // A null account leaves the listener unchanged and OnSetAccount is not called.
            if (account == null)
            {
                return this;
            }

            var result = this;
            try
            {
                // The subclass may return a different listener. If it throws, the original
                // listener is returned instead.
                result = OnSetAccount(account);
            }
            catch (Exception e)
            {
                Vita.Core.Log.Logger.GetInstance(typeof(ContentKeyListener)).Error(e.ToString(), "SetAccount");
            }
            return result;
        }
        protected abstract ContentKeyListener OnSetAccount(Account account);

        public ContentKeyListener SetAccount(string accountId, string accountToken)
        {
            // Both values must be non-blank. If either is null, empty or whitespace, nothing is
            // set and the subclass hook is skipped.
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }

            var result = this;
            try
            {
                // As in the Account overload, an exception here is logged and the current listener
                // is returned.
                result = OnSetAccount(accountId, accountToken);
            }
            catch (Exception e)
            {
                Vita.Core.Log.Logger.GetInstance(typeof(ContentKeyListener)).Error(e.ToString(), "SetAccount");
            }
            return result;
        }
        protected abstract ContentKeyListener OnSetAccount(string accountId, string accountToken);
    }
}
