/*
 * Supplies a legacy partner listener that answers the user-token readiness and user-token messages
 * by forwarding each transfer to the static handlers of the default partner listener, with the
 * account read from the data provider.
 */
namespace Braribex.Tellemex.Platform.Orbit
{
    internal class DefaultLegacyPartnerListenerFactory : LegacyPartnerListenerFactory
    {
        protected override LegacyPartnerListener OnGetLegacyPartnerListener()
        {
            return new DefaultLegacyPartnerListener();
        }

        public class DefaultLegacyPartnerListener : LegacyPartnerListener
        {
            protected override void OnReceiveGetUserTokenIsReadyMessage(Server.ITransfer transfer)
            {
                // The provider is optional; without one the handler receives null as the account.
                DefaultPartnerListenerFactory.DefaultPartnerListener.DoReceiveGetUserTokenIsReadyMessage(transfer, AccountProvider?.GetAccount());
            }

            protected override void OnReceiveGetUserTokenMessage(Server.ITransfer transfer)
            {
                DefaultPartnerListenerFactory.DefaultPartnerListener.DoReceiveGetUserTokenMessage(transfer, AccountProvider?.GetAccount());
            }
        }
    }
}
