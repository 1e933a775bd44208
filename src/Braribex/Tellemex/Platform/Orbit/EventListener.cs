using System.Collections.Generic;

namespace Braribex.Tellemex.Platform.Orbit
{
    /// <summary>
    /// Handles only the commit data message. MessageIds has to stay in step with the MessageId
    /// enum.
    /// </summary>
    internal abstract class EventListener : Server.IMessageListener
    {
        /// <summary>
        ///     Orbit message ID list.
        /// </summary>
        public static readonly int[] MessageIds = { (int)MessageId.CommitData };

        public IEnumerable<int> GetMessageIDs()
        {
            return MessageIds;
        }

        public enum MessageId
        {
            CommitData = 9034
        }

        public bool OnMessageReceive(int messageId, Server.ITransfer transfer)
        {
            var ret = true;
            // A matching id returns true whatever the handler itself returns. Any other id returns
            // false.
            if (messageId == (int)MessageId.CommitData)
            {
                OnReceiveCommitDataMessage(transfer);
            }
            else
            {
                ret = false;
            }
            return ret;
        }

        protected abstract bool OnReceiveCommitDataMessage(Server.ITransfer transfer);
    }
}
