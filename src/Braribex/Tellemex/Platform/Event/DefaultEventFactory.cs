using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Braribex.Tellemex.Platform.Util;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Net;
using Convert = Braribex.Vita.Core.Util.Convert;

namespace Braribex.Tellemex.Platform.Event
{
    /// <summary>
    /// Makes events that upload themselves to the events service on Commit: one POST of
    /// {category, client_id, client_version, session_id, timestamp, params} to
    /// "{base}/api/event/v1/events". The session id goes through the EventSessionFactory of the
    /// client: the one put on the event (e.g. the SDK's) is adopted, else the factory's own is
    /// used; either is renewed once it has been idle longer than the session valid time.
    /// </summary>
    internal class DefaultEventFactory : EventFactory
    {
        private readonly object _sessionIdLock = new object();

        private string _sessionId;

        public DefaultEventFactory(string clientId, string clientVersion)
            : base(clientId, clientVersion)
        {
            // Do nothing
        }

        protected override Event OnGetEvent(string category)
        {
            return new DefaultEvent(this, category);
        }

        private string GetSessionId(string eventSessionId)
        {
            if (!string.IsNullOrWhiteSpace(eventSessionId))
            {
                return EventSessionFactory.GetInstance(ClientId).GetEventSessionId(eventSessionId);
            }

            lock (_sessionIdLock)
            {
                _sessionId = EventSessionFactory.GetInstance(ClientId).GetEventSessionId(_sessionId);
                return _sessionId;
            }
        }

        public class DefaultEvent : Event
        {
            private const string EventUriPath = "/api/event/v1/events";

            private const string KeySessionId = "session_id";

            private static readonly HashSet<string> ReservedKeys = new HashSet<string>
            {
                "category", "client_id", "client_version", "timestamp"
            };

            private readonly DefaultEventFactory _factory;

            private readonly JsonObject _parameters = JsonFactory.GetInstance().CreateJsonObject();

            private string _sessionId;

            public DefaultEvent(DefaultEventFactory factory, string category)
                : base(category)
            {
                _factory = factory;
            }

            protected override ICollection<string> OnAllKeys()
            {
                lock (_parameters)
                {
                    return new List<string>(_parameters.AllKeys());
                }
            }

            protected override bool OnHasKey(string key)
            {
                lock (_parameters)
                {
                    return _parameters.HasKey(key);
                }
            }

            protected override bool OnIsReservedKey(string key)
            {
                return key != null && ReservedKeys.Contains(key);
            }

            protected override Event OnPutBool(string key, bool value)
            {
                return DoPut(key, parameters => parameters.Put(key, value));
            }

            protected override Event OnPutDouble(string key, double value)
            {
                return DoPut(key, parameters => parameters.Put(key, value));
            }

            protected override Event OnPutFloat(string key, float value)
            {
                return DoPut(key, parameters => parameters.Put(key, (double) value));
            }

            protected override Event OnPutInt(string key, int value)
            {
                return DoPut(key, parameters => parameters.Put(key, value));
            }

            protected override Event OnPutLong(string key, long value)
            {
                return DoPut(key, parameters => parameters.Put(key, value));
            }

            protected override Event OnPutString(string key, string value)
            {
                if (key == KeySessionId)
                {
                    _sessionId = value;
                    return this;
                }

                return DoPut(key, parameters => parameters.Put(key, value));
            }

            /// <summary>Blank and reserved keys are not stored; the system sets the reserved ones.</summary>
            private Event DoPut(string key, Action<JsonObject> put)
            {
                if (string.IsNullOrWhiteSpace(key) || OnIsReservedKey(key))
                {
                    Logger.GetInstance(typeof(DefaultEvent)).Warn("Invalid or reserved key: " + key, "DoPut");
                    return this;
                }

                lock (_parameters)
                {
                    put(_parameters);
                }

                return this;
            }

            protected override bool OnCommit()
            {
                string body;
                lock (_parameters)
                {
                    body = JsonFactory.GetInstance().CreateJsonObject()
                        .Put("category", Category)
                        .Put("client_id", _factory.ClientId)
                        .Put("client_version", _factory.ClientVersion)
                        .Put(KeySessionId, _factory.GetSessionId(_sessionId))
                        .Put("timestamp", Convert.ToTimestampInMilli(DateTime.UtcNow))
                        .Put("params", _parameters)
                        .ToString();
                }

                var uri = new Uri(Config.GetInstance().Get("BraribexTellemexPlatformEventBaseUri",
                    FeatureFactory.Internal.EventServiceEventBaseUri).TrimEnd('/') + EventUriPath);
                var request = WebRequestFactory.GetInstance().GetHttpWebRequest(uri);
                if (request == null)
                {
                    Logger.GetInstance(typeof(DefaultEvent)).Error("Cannot create request with uri: " + uri, "OnCommit");
                    return false;
                }

                var bytes = Encoding.UTF8.GetBytes(body);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.ContentLength = bytes.Length;
                try
                {
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(bytes, 0, bytes.Length);
                    }

                    using (var response = (HttpWebResponse) request.GetResponse())
                    {
                        return (int) response.StatusCode / 100 == 2;
                    }
                }
                catch (WebException e)
                {
                    Logger.GetInstance(typeof(DefaultEvent)).Error("Cannot send event to " + uri + ": " + e.Message, "OnCommit");
                    e.Response?.Dispose();
                    return false;
                }
            }
        }
    }
}
