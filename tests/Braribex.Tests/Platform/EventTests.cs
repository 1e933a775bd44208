/*
 * Covers the event upload path and the service event manager. The constructor stores a "token"
 * record in StandIn mapping "token-events" to "account-events", expiring one hour ahead. It also
 * points the event base setting at the root path, so the factory and the manager below can both
 * reach the service. Uploaded events are read back from StandIn's "event" records and keyed by
 * their "ev" parameter.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Braribex.Stubs.WebServices;
using Braribex.Tellemex.Platform.Event;
using Braribex.Tellemex.Platform.Util;
using Xunit;

namespace Braribex.Tests.Platform
{
    public class EventTests
    {
        public EventTests()
        {
            WebStandIn.Point("BraribexTellemexPlatformEventBaseUri", "");
            // The expiry is in Unix milliseconds, and one hour ahead keeps the token valid for the
            // whole test run.
            StandIn.Kind("token")["token-events"] = new JsonObject
            {
                ["account_id"] = "account-events", ["expires"] = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds()
            };
        }

        [Fact]
        public void Commit_uploads_the_event_in_the_client_session()
        {
            var factory = EventFactory.GetInstance("com.test.events", "1.2");

            // The "timestamp" parameter is set here, but the upload is expected to drop it from
            // params.
            Assert.True(factory.GetEvent("sdk_api").Put("ev", "launch").Put("a0", 7).Put("timestamp", 1).Commit());
            // An empty category is expected to arrive as "unknown_category".
            Assert.True(factory.GetEvent("").Put("ev", "quit").Commit());
            Assert.True(factory.GetEvent("sdk_api").Put("session_id", "sdk-session-1").Commit());

            var sent = StandIn.Kind("event").Values.Where(e => (string) e["client_id"] == "com.test.events")
                .ToDictionary(e => (string) e["params"]["ev"] ?? "sdk");
            Assert.Equal(3, sent.Count);
            Assert.Equal("sdk_api", (string) sent["launch"]["category"]);
            Assert.Equal("unknown_category", (string) sent["quit"]["category"]);
            Assert.Equal(7, (int) sent["launch"]["params"]["a0"]);
            Assert.Null(sent["launch"]["params"]["timestamp"]);
            // Events that set no session_id share one session id. An event that puts session_id in
            // its params has it moved to the top level, as the next two asserts show.
            Assert.Equal((string) sent["launch"]["session_id"], (string) sent["quit"]["session_id"]);
            Assert.Equal("sdk-session-1", (string) sent["sdk"]["session_id"]);
            Assert.Null(sent["sdk"]["params"]["session_id"]);
        }

        [Fact]
        public void Channel_list_comes_from_the_service_after_the_default_channels()
        {
            var manager = ServiceEventManagerFactory.GetInstance("account-events", "token-events").GetServiceEventManager();

            var result = manager.GetAvailableChannelList("desktop");

            Assert.Equal(ServiceEventManager.GetAvailableChannelListStatus.Ok, result.Status);
            // The channel list must match exactly, in this order.
            Assert.Equal(new[] {"store_news", "library_update"}, result.ChannelList);
            Assert.True(manager.Subscribe("store_news"));
            // Subscribing twice to the same channel returns false, and so does cancelling the same
            // subscription twice.
            Assert.False(manager.Subscribe("store_news"));
            Assert.True(manager.CancelSubscription("store_news"));
            Assert.False(manager.CancelSubscription("store_news"));
        }

        [Fact]
        public void Refused_channel_list_is_tried_as_often_as_the_event_retry_setting_says()
        {
            // With a retry count of 0 and a 0-second interval, a refused request is sent exactly
            // once, which the Single assert below checks.
            FeatureFactory.Internal.EventServiceEventRetryCount = 0;
            FeatureFactory.Internal.EventServiceEventConnectionRetryIntervalInSec = 0;
            var manager = ServiceEventManagerFactory.GetInstance("account-events", "token-events").GetServiceEventManager();

            var result = manager.GetAvailableChannelList("toaster");

            Assert.Equal(ServiceEventManager.GetAvailableChannelListStatus.InvalidResponse, result.Status);
            Assert.Single(StandIn.Kind("notification-request").Values, r => (string) r["client_type"] == "toaster");
            Assert.Equal(ServiceEventManager.GetAvailableChannelListStatus.InvalidData,
                manager.GetAvailableChannelList(" ").Status);
        }
    }
}
