/*
 * Base for a server message listener that answers the app-installed check. GetMessageIDs
 * advertises the single ID. OnMessageReceive hands transfers with that ID to the subclass handler
 * and returns false for any other ID, which tells the caller the message was not handled.
 */
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Identity;
using System.Collections.Generic;
using System.IO.Compression;

namespace Braribex.Tellemex.Platform.Orbit
{
    internal abstract class ContentInstallListener : Server.IMessageListener
    {
        public enum MessageId
        {
            CheckAppInstalled = 301000,
        }
        public static readonly int[] MessageIds = {(int)MessageId.CheckAppInstalled};
        protected abstract bool OnReceiveCheckAppInstalledMessage(Server.ITransfer transfer);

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
                // Dispatching makes the method return true, whatever the handler itself returns.
                case (int) MessageId.CheckAppInstalled:
                    OnReceiveCheckAppInstalledMessage(transfer);
                    break;
                default:
                    result = false;
                    break;
            }
            return result;
        }
        #endregion
    }
}
