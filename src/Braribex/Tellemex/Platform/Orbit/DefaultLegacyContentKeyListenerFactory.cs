/*
 * Bridges the older content-key message handling onto the newer listener code. The factory hands
 * out a listener whose three handlers each forward the transfer, together with the account taken
 * from the data provider, to the matching static method of the non-legacy content-key listener.
 */
namespace Braribex.Tellemex.Platform.Orbit
{
    internal class DefaultLegacyContentKeyListenerFactory : LegacyContentKeyListenerFactory
    {
        protected override LegacyContentKeyListener OnGetLegacyContentKeyListener()
        {
            return new DefaultLegacyContentKeyListener();
        }

        public class DefaultLegacyContentKeyListener : LegacyContentKeyListener
        {
            /// <summary>
            /// If no data provider was set, null is passed on as the account.
            /// </summary>
            protected override void OnReceiveLicenseMessage(Server.ITransfer transfer)
            {
                DefaultContentKeyListenerFactory.DefaultContentKeyListener.DoReceiveLicenseMessage(transfer, AccountProvider?.GetAccount());
            }

            protected override void OnReceivePublicKeyMessage(Server.ITransfer transfer)
            {
                DefaultContentKeyListenerFactory.DefaultContentKeyListener.DoReceivePublicKeyMessage(transfer, AccountProvider?.GetAccount());
            }

            protected override void OnReceiveWrapKeyMessage(Server.ITransfer transfer)
            {
                DefaultContentKeyListenerFactory.DefaultContentKeyListener.DoReceiveWrapKeyMessage(transfer, AccountProvider?.GetAccount());
            }
        }
    }
}
