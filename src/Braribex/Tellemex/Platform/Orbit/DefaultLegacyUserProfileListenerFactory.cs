/*
 * Supplies a legacy user-profile listener that answers avatar URL, name and public-id requests by
 * forwarding each transfer to the matching static method of the default user-profile listener.
 */
namespace Braribex.Tellemex.Platform.Orbit
{
    internal class DefaultLegacyUserProfileListenerFactory : LegacyUserProfileListenerFactory
    {
        protected override LegacyUserProfileListener OnGetLegacyUserProfileListener()
        {
            return new DefaultLegacyUserProfileListener();
        }

        public class DefaultLegacyUserProfileListener : LegacyUserProfileListener
        {
            /// <summary>
            /// Each handler reads the account from the provider at the moment the message arrives
            /// rather than once up front; with no provider the account passed on is null.
            /// </summary>
            protected override void OnReceiveGetAvatarUrlMessage(Server.ITransfer transfer)
            {
                DefaultUserProfileListenerFactory.DefaultUserProfileListener.DoReceiveGetAvatarUrlMessage(transfer, AccountProvider?.GetAccount());
            }

            protected override void OnReceiveGetNameMessage(Server.ITransfer transfer)
            {
                DefaultUserProfileListenerFactory.DefaultUserProfileListener.DoReceiveGetNameMessage(transfer, AccountProvider?.GetAccount());
            }

            protected override void OnReceiveGetPublicIdMessage(Server.ITransfer transfer)
            {
                DefaultUserProfileListenerFactory.DefaultUserProfileListener.DoReceiveGetPublicIdMessage(transfer, AccountProvider?.GetAccount());
            }
        }
    }
}
