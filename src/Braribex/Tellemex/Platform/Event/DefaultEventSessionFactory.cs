/*
 * Tracks event session ids for one factory instance, keeping the UTC millisecond time each id was
 * last handed out or refreshed. OnGetEventSessionId reuses, refreshes or replaces an id,
 * OnIsEventSessionAlive only reads the map, and all three overrides touch the map under one lock.
 */
using System;
using System.Collections.Generic;
using Braribex.Tellemex.Platform.Util;
using Convert = Braribex.Vita.Core.Util.Convert;

namespace Braribex.Tellemex.Platform.Event
{
    internal class DefaultEventSessionFactory : EventSessionFactory
    {
        /// <summary>
        /// Read once at type initialization and shared by every instance.
        /// </summary>
        private static readonly int SessionTimeoutInMilli = FeatureFactory.Internal.GetEventEventSessionValidTimeInMilli();

        /// <summary>
        /// Session id to last-touch timestamp in milliseconds; guarded by _sessionMapLock.
        /// </summary>
        private readonly Dictionary<string, long>
            _sessionMap = new Dictionary<string, long>();

        private readonly object _sessionMapLock = new object();

        public DefaultEventSessionFactory(string clientId)
            : base(clientId)
        {
            // Do nothing
        }

        protected override string OnGetEventSessionId(string previousSessionId, bool shouldRevive)
        {
            var nowInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow);

            if (string.IsNullOrWhiteSpace(previousSessionId))
            {
                return OnNewEventSessionId();
            }

            lock (_sessionMapLock)
            {
                // An unseen id is adopted and stamped now. A known id is stale when lastTouch +
                // timeout < now: with timeout 1000 and lastTouch 5000, now 6001 yields a new id
                // while now 6000 refreshes. shouldRevive refreshes a stale id instead, and a
                // replaced id keeps its entry.
                if (!_sessionMap.ContainsKey(previousSessionId))
                {
                    _sessionMap.Add(previousSessionId, nowInMilli);
                }
                else if (_sessionMap[previousSessionId] + SessionTimeoutInMilli < nowInMilli && !shouldRevive)
                {
                    return OnNewEventSessionId();
                }
                else
                {
                    _sessionMap[previousSessionId] = nowInMilli;
                }
            }

            return previousSessionId;
        }

        protected override bool OnIsEventSessionAlive(string sessionId)
        {
            var nowInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow);

            lock (_sessionMapLock)
            {
                if (!_sessionMap.ContainsKey(sessionId))
                {
                    return false;
                }

                // Same boundary as OnGetEventSessionId: exactly lastTouch + timeout still counts
                // as alive.
                if (_sessionMap[sessionId] + SessionTimeoutInMilli >= nowInMilli)
                {
                    return true;
                }
            }

            return false;
        }

        protected override string OnNewEventSessionId()
        {
            var sessionId = Guid.NewGuid().ToString("D");
            var nowInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow);

            lock (_sessionMapLock)
            {
                // A fresh GUID is almost never present, but an existing entry is just re-stamped
                // rather than letting Add throw.
                if (_sessionMap.ContainsKey(sessionId))
                {
                    _sessionMap[sessionId] = nowInMilli;
                }
                else
                {
                    _sessionMap.Add(sessionId, nowInMilli);
                }
            }

            return sessionId;
        }
    }
}
