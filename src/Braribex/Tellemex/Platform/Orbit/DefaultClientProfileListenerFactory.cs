/*
 * Default client-profile factory. Its listener answers the runtime-mode query by reading a string
 * from the local-machine registry, mapping it to one of the integer constants, and sending that
 * integer's bytes back through the server.
 */
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Runtime;
using Braribex.Tellemex.Platform.Identity;
using System;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Orbit
{
    internal class DefaultClientProfileListenerFactory : ClientProfileListenerFactory
    {
        /// <summary>
        /// These are the codes sent to the client. A missing registry value counts as desktop, an
        /// empty value as uninstall, and any unrecognised text yields -1.
        /// </summary>
        public const int RuntimeModeDesktop = 1;
        public const int RuntimeModeArcade = 2;
        public const int RuntimeModeUninstall = 0;

        protected override ClientProfileListener OnGetClientProfileListener()
        {
            return new DefaultClientProfileListener();
        }

        public class DefaultClientProfileListener : ClientProfileListener
        {
            private static int DoGetRuntimeMode()
            {
                var value = Vita.Core.Util.Registry.GetStringValue(Vita.Core.Util.Registry.Hive.LocalMachine, "SOFTWARE\\BRARIBEX\\Tellemex", "SDKRuntimeMode");
                if (value == null)
                {
                    return RuntimeModeDesktop;
                }
                // string.Equals compares ordinally and case-sensitively, so "arcade" or "Desktop "
                // falls through to -1.
                if (value.Equals("Arcade"))
                {
                    return RuntimeModeArcade;
                }
                if (value.Equals("Desktop"))
                {
                    return RuntimeModeDesktop;
                }
                if (value.Equals(string.Empty))
                {
                    return RuntimeModeUninstall;
                }
                return -1;
            }

            /// <summary>
            /// Subclasses can override this to take the mode from a source other than the registry.
            /// </summary>
            protected virtual int OnGetRuntimeMode()
            {
                return DoGetRuntimeMode();
            }

            protected override bool OnReceiveGetRuntimeModeMessage(Server.ITransfer transfer)
            {
                // The reply is the int's four bytes in the host byte order that BitConverter uses.
                // For example, arcade mode 2 goes out as 02 00 00 00 on a little-endian machine.
                Server.SendResponseTo(transfer, BitConverter.GetBytes(OnGetRuntimeMode()));
                return true;
            }
        }
    }
}
