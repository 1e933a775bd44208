using System.Collections.Generic;

namespace Braribex.Tellemex.Platform.Orbit
{
    /// <summary>
    /// Listens on the same ids as UserProfileListener. Without SetDataProvider the handlers get a
    /// null account.
    /// </summary>
    internal abstract class LegacyUserProfileListener : Server.IMessageListener
    {
        protected IAccountProvider AccountProvider { get; set; }

        public IEnumerable<int> GetMessageIDs()
        {
            return UserProfileListener.MessageIds;
        }

        public LegacyUserProfileListener SetDataProvider(IAccountProvider accountProvider)
        {
            AccountProvider = accountProvider;
            return this;
        }

        public bool OnMessageReceive(int messageId, Server.ITransfer transfer)
        {
            var ret = true;
            switch (messageId)
            {
                case (int)UserProfileListener.MessageId.GetPublicId:
                    OnReceiveGetPublicIdMessage(transfer);
                    break;
                case (int)UserProfileListener.MessageId.GetName:
                    OnReceiveGetNameMessage(transfer);
                    break;
                case (int)UserProfileListener.MessageId.GetAvatarUrl:
                    OnReceiveGetAvatarUrlMessage(transfer);
                    break;
                default:
                    ret = false;
                    break;
            }
            return ret;
        }

        protected abstract void OnReceiveGetAvatarUrlMessage(Server.ITransfer transfer);

        protected abstract void OnReceiveGetNameMessage(Server.ITransfer transfer);

        protected abstract void OnReceiveGetPublicIdMessage(Server.ITransfer transfer);
    }
}
