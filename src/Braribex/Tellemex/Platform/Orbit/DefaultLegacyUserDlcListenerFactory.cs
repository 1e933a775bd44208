/*
 * Supplies a legacy DLC listener whose single handler forwards DLC-readiness requests to the
 * default DLC listener's static handler, passing the data provider's account, or null when no
 * provider was set.
 */
namespace Braribex.Tellemex.Platform.Orbit
{
    internal class DefaultLegacyUserDlcListenerFactory : LegacyUserDlcListenerFactory
    {
        protected override LegacyUserDlcListener OnGetLegacyUserDlcListener()
        {
            return new DefaultLegacyUserDlcListener();
        }

        public class DefaultLegacyUserDlcListener : LegacyUserDlcListener
        {
            protected override void OnReceiveGetDlcIsReadyMessage(Server.ITransfer transfer)
            {
                DefaultUserDlcListenerFactory.DefaultUserDlcListener.DoReceiveGetDlcIsReadyMessage(transfer, AccountProvider?.GetAccount());
            }
        }
    }
}
