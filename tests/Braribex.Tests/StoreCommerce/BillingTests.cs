using System;
using System.Linq;
using System.Text.Json.Nodes;
using Braribex.Stubs.WebServices;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Store;
using Xunit;

namespace Braribex.Tests.StoreCommerce
{
    public class BillingTests
    {
        private const string AppId = "qp-app-1";

        private static QuickpayManager NewQuickpay(out string accountId)
        {
            var (id, token) = CommerceStandIn.NewAccount();
            accountId = id;
            return ServiceManagerFactory.GetInstance(id, token).GetServiceManager<QuickpayManager>();
        }

        [Fact]
        public void A_purchase_fails_unpaid_and_succeeds_once_the_wallet_covers_it()
        {
            var quickpay = NewQuickpay(out string accountId);

            var unpaid = quickpay.Purchase(quickpay.CreatePurchaseOrder(AppId, 5, "sword").Order);
            StandIn.Kind("store2-wallet")[accountId] = new JsonObject { ["balance"] = 7m };
            var order = quickpay.CreatePurchaseOrder(AppId, 5).Order;
            var paid = quickpay.Purchase(order);

            Assert.Equal(QuickpayManager.PurchaseOrderStatus.Failure, unpaid.Order.Status);
            Assert.Equal(QuickpayManager.PurchaseOrderStatus.Success, paid.Order.Status);
            Assert.Equal(QuickpayManager.PurchaseOrderStatus.Success, quickpay.GetPurchaseOrder(AppId, order.PurchaseId).Order.Status);
            Assert.Equal(order.PurchaseId, Assert.Single(quickpay.GetPurchaseOrderList(AppId, QuickpayManager.PurchaseOrderStatus.Success).PurchaseOrderList).PurchaseId);
            Assert.Equal(2m, (decimal)StandIn.Kind("store2-wallet")[accountId]["balance"]);
        }

        [Fact]
        public void A_subscription_needs_the_pin_and_the_plan_price()
        {
            var quickpay = NewQuickpay(out string accountId);
            StandIn.Kind("store2-wallet")[accountId] = new JsonObject { ["balance"] = 5m, ["pin"] = "2468" };

            var order = quickpay.CreateSubscriptionOrder(AppId, "qp-plan-gold").Order;
            var wrongPin = quickpay.Subscribe(order, "0000");
            var second = quickpay.CreateSubscriptionOrder(AppId, "qp-plan-gold").Order;
            var subscribed = quickpay.Subscribe(second, "2468");
            var cancelled = quickpay.CancelSubscription(subscribed.Order);

            Assert.Equal(QuickpayManager.SubscriptionOrderStatus.Failure, wrongPin.Order.Status);
            Assert.Equal(QuickpayManager.SubscriptionOrderStatus.Success, subscribed.Order.Status);
            Assert.Equal(QuickpayManager.CancelSubscriptionStatus.Ok, cancelled.Status);
            Assert.Equal(QuickpayManager.SubscriptionOrderStatus.NonRenewing,
                quickpay.GetSubscriptionOrderList(AppId, second.SubscriptionId).SubscriptionOrderList.Single().Status);
        }
    }
}
