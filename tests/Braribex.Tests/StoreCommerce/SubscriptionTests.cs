using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Braribex.Stubs.WebServices;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Store;
using Xunit;

namespace Braribex.Tests.StoreCommerce
{
    public class SubscriptionTests
    {
        private const string GroupId = "GP-store2-infinity";
        private const string PlanId = "plan-monthly";

        /// <summary>The test's own call that gives ACCOUNTID an active subscription.</summary>
        private static void Subscribe(string accountId)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            StandIn.Kind("store2-subscriber")[accountId] = new JsonObject
            {
                ["subscribers"] = new JsonArray(new JsonObject
                {
                    ["groupId"] = GroupId, ["planId"] = PlanId, ["productMetaId"] = "pm-1", ["createTime"] = now,
                    ["dateExpiration"] = now + 86400000L, ["dateNextCharge"] = now + 86400000L, ["userStatusV2"] = "ACTIVE",
                    ["transList"] = new JsonArray()
                })
            };
        }

        [Fact]
        public void Subscription_selection_is_refused_until_the_account_subscribes()
        {
            var (id, token) = CommerceStandIn.NewAccount();
            var manager = SubscriptionManagerFactory.GetInstance(id, token).GetSubscriptionManager();

            var none = manager.GetSubscriberList(SubscriptionManager.SyncType.FullSync);
            var refused = manager.SelectAppList(PlanId, new List<string> { "inf-app-1" });
            Subscribe(id);
            var subscriber = Assert.Single(manager.GetSubscriberList(SubscriptionManager.SyncType.FullSync).SubscriberList);
            var selected = manager.SelectAppList(subscriber, new List<string> { "inf-app-1", "other-app" });

            Assert.Empty(none.SubscriberList);
            Assert.Equal(SubscriptionManager.SelectAppListStatus.UnableToSelect, refused.Status);
            Assert.Equal(SubscriptionManager.SubscriptionUserStatusV2.Active, subscriber.UserStatusV2);
            Assert.Equal(new[] { "inf-app-1" }, selected.AppListInSuccess);
            Assert.Equal(new[] { "other-app" }, selected.AppListNotInPlan);
            Assert.True(manager.GetAppInfo(SubscriptionManager.SyncType.FullSync, GroupId, "inf-app-1").Selected);
            Assert.Equal(new[] { "inf-app-1", "inf-app-2", "inf-app-3" }, manager.GetGroupAppList(SubscriptionManager.SyncType.FullSync, GroupId).GroupAppList);
        }

        [Fact]
        public void Dispatcher_lists_the_chosen_apps_of_the_plan()
        {
            var (id, token) = CommerceStandIn.NewAccount();
            Subscribe(id);
            SubscriptionManagerFactory.GetInstance(id, token).GetSubscriptionManager().SelectAppList(PlanId, new List<string> { "inf-app-2" });
            var dispatcher = SubscriptionDispatcherFactory.GetInstance(id, token).GetSubscriptionDispatcher();

            var result = dispatcher.GetChosenAppList();

            Assert.Equal(GroupId, dispatcher.GetGroupId());
            Assert.Equal(PlanId, dispatcher.GetPlanId());
            Assert.Equal(SubscriptionDispatcher.GetAppListStatus.Ok, result.Status);
            Assert.Equal(new[] { "inf-app-2" }, result.AppList);
        }

        [Fact]
        public void Seats_need_a_subscription_and_stop_at_the_limit()
        {
            var (id, token) = CommerceStandIn.NewAccount();
            var seats = SubscriptionSeatManagerFactory.GetInstance(id, token).GetSubscriptionSeatManager();

            var unsubscribed = seats.CheckSeatAvailability("inf-app-1");
            Subscribe(id);
            var first = seats.CheckSeatAvailability("inf-app-1");
            var second = seats.CheckSeatAvailability("inf-app-2");

            Assert.NotEqual(SubscriptionSeatManager.SeatAvailability.Available, unsubscribed.Availability);
            Assert.Equal(SubscriptionSeatManager.SeatAvailability.Available, first.Availability);
            Assert.Equal(SubscriptionSeatManager.CheckSeatAvailabilityStatus.Ok, second.Status);
            Assert.Equal(SubscriptionSeatManager.SeatAvailability.LimitExceeded, second.Availability);
        }
    }
}
