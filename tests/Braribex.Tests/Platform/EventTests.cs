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
        }

        [Fact]
        public void Commit_uploads_the_event_in_the_client_session()
        {
            var factory = EventFactory.GetInstance("com.test.events", "1.2");

            Assert.True(factory.GetEvent("sdk_api").Put("ev", "launch").Put("a0", 7).Put("session_id", "forged").Commit());
            Assert.True(factory.GetEvent("").Put("ev", "quit").Commit());

            var sent = StandIn.Kind("event").Values.Where(e => (string) e["client_id"] == "com.test.events")
                .OrderBy(e => (long) e["timestamp"]).ToList();
            Assert.Equal(2, sent.Count);
            Assert.Equal("sdk_api", (string) sent[0]["category"]);
            Assert.Equal("unknown_category", (string) sent[1]["category"]);
            Assert.Equal(7, (int) sent[0]["params"]["a0"]);
            Assert.Null(sent[0]["params"]["session_id"]);
            Assert.NotEqual("forged", (string) sent[0]["session_id"]);
            Assert.Equal((string) sent[0]["session_id"], (string) sent[1]["session_id"]);
        }

        [Fact]
        public void Channel_list_comes_from_the_service_after_the_default_channels()
        {
            var manager = ServiceEventManagerFactory.GetInstance("account-events", "token-events").GetServiceEventManager();

            var result = manager.GetAvailableChannelList("desktop");

            Assert.Equal(ServiceEventManager.GetAvailableChannelListStatus.Ok, result.Status);
            Assert.Equal(new[] {"store_news", "library_update"}, result.ChannelList);
            Assert.True(manager.Subscribe("store_news"));
            Assert.False(manager.Subscribe("store_news"));
            Assert.True(manager.CancelSubscription("store_news"));
            Assert.False(manager.CancelSubscription("store_news"));
        }

        [Fact]
        public void Refused_channel_list_is_tried_as_often_as_the_event_retry_setting_says()
        {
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
