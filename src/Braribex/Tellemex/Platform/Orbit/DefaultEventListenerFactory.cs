using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Net;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Event;
using Braribex.Tellemex.Platform.Identity;
using System;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Orbit
{
    internal class DefaultEventListenerFactory : EventListenerFactory
    {
        protected override EventListener OnGetEventListener()
        {
            return new DefaultEventListener();
        }

        public class DefaultEventListener : EventListener
        {
            /// <summary>
            /// The returned int is the reply sent to the caller; the base logs the raw data and
            /// always returns 0.
            /// </summary>
            protected virtual int OnDumpData(string data)
            {
                Logger.GetInstance(typeof(DefaultEventListener)).Info("[SDK][BI] " + data, "OnDumpData");
                return 0;
            }

            protected virtual string OnGetClientName()
            {
                return WebUserAgent.GetModuleInstanceName();
            }

            /// <summary>
            /// The event is committed before the reply, and the reply comes from OnDumpData rather
            /// than from the commit result.
            /// </summary>
            protected override bool OnReceiveCommitDataMessage(Server.ITransfer transfer)
            {
                var data = Server.ReceiveStringRequestFrom(transfer);
                DoCommitData(data);
                Server.SendResponseTo(transfer, BitConverter.GetBytes(OnDumpData(data)));
                return true;
            }

            private bool DoCommitData(string data)
            {
                var resultObject = JsonFactory.GetInstance().GetJsonObject(data);

                // A missing session_id passes null to GetEvent.
                var eventWithSession = EventFactory.GetInstance("com.braribex.tellemex.sdk").GetEvent(resultObject?.ParseString("session_id"));

                // Missing JSON fields are put as null. a1 is always "WINDOWS", and a3 and a4
                // identify this client module.
                return eventWithSession.Put("ev", resultObject?.ParseString("api_name"))
                    .Put("a0", resultObject?.ParseString("app_id"))
                    .Put("a1", "WINDOWS")
                    .Put("a2", resultObject?.ParseString("api_result"))
                    .Put("a3", OnGetClientName())
                    .Put("a4", WebUserAgent.GetModuleVersion())
                    .Commit();
            }
        }
    }
}
