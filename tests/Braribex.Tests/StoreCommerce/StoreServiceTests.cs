using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Braribex.Stubs.WebServices;
using Braribex.Tellemex.Platform.Diagnostics;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Store;
using Xunit;

namespace Braribex.Tests.StoreCommerce
{
    public class StoreServiceTests
    {
        [Fact]
        public void Notifications_list_the_messages_that_have_not_ended()
        {
            var (id, token) = CommerceStandIn.NewAccount();
            var manager = NotificationManagerFactory.GetInstance(id, token).GetNotificationManager();

            var result = manager.GetNotificationList(NotificationManager.SyncType.FullSync);

            Assert.Equal(NotificationManager.GetNotificationStatus.Ok, result.Status);
            var message = Assert.Single(result.NotificationList);
            Assert.Equal("n-1", message.Id);
            Assert.Equal(NotificationManager.NotificationType.Actionable, message.Type);
            Assert.True(result.NextRetryTimeUtcInMilli > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        [Fact]
        public void A_free_product_is_acquired_once_and_a_paid_one_not_at_all()
        {
            var (id, token) = CommerceStandIn.NewAccount();
            var manager = ServiceManagerFactory.GetInstance(id, token).GetServiceManager<OrderManager>();

            var first = manager.PurchaseFree("prod-free-demo");
            var again = manager.PurchaseFree("prod-free-demo");
            var paid = manager.PurchaseFree("prod-paid-game");

            Assert.Equal(OrderManager.PurchaseFreeStatus.Ok, first.Status);
            Assert.False(string.IsNullOrEmpty(first.OrderInfo.OrderId));
            Assert.Equal(OrderManager.PurchaseFreeStatus.AlreadyBought, again.Status);
            Assert.Equal(OrderManager.PurchaseFreeStatus.ProductNotFound, paid.Status);
        }

        [Fact]
        public void Partner_user_and_service_tokens_validate_to_the_user()
        {
            var (id, token) = CommerceStandIn.NewAccount();
            var manager = PartnerManagerFactory.GetInstance(id, token).GetPartnerManager();

            var user = manager.GetToken("partner-app-1");
            var service = manager.GetServiceToken("partner-app-1", "partner-secret-1");
            var valid = manager.ValidateToken("partner-app-1", user.TokenInfo.Value, service.TokenInfo.Value);
            var wrongSecret = manager.GetServiceToken("partner-app-1", "guess");

            Assert.Equal(PartnerManager.CmdStatus.Ok, valid.Status);
            Assert.Equal(id, valid.UserId);
            Assert.Equal(3600, user.TokenInfo.ExpiryTimeInSec);
            Assert.NotEqual(PartnerManager.CmdStatus.Ok, wrongSecret.Status);
        }

        [Fact]
        public void Payment_has_no_pin_and_no_balance_until_the_wallet_is_set()
        {
            var (id, token) = CommerceStandIn.NewAccount();
            var manager = PaymentManagerFactory.GetInstance(id, token).GetPaymentManager();

            var before = manager.GetWalletBalance();
            Assert.False(manager.CheckPinIsSet().IsSet);
            StandIn.Kind("store2-wallet")[id] = new JsonObject { ["balance"] = 12.5m, ["currency"] = "EUR", ["pin"] = "1234", ["retryLeft"] = 3 };
            var after = manager.GetWalletBalance();
            var pin = manager.GetPinInfo();

            Assert.Equal(PaymentManager.GetWalletBalanceStatus.Ok, before.Status);
            Assert.Equal("0", before.Balance);
            Assert.Equal("12.5", after.Balance);
            Assert.Equal("EUR", after.Currency);
            Assert.True(pin.IsSet);
            Assert.Equal(3, pin.RetryLeft);
            Assert.False(pin.IsLocked);
        }

        [Fact]
        public void Product_metadata_names_headsets_and_operating_systems()
        {
            var (id, token) = CommerceStandIn.NewAccount();
            var manager = ServiceManagerFactory.GetInstance(id, token).GetServiceManager<ProductMetadataManager>();

            var result = manager.GetProductMetadata("app-meta-1");

            Assert.Equal("app-meta-1", result.ProductMetadata.ProductId);
            Assert.Equal(new[] { ContentMetadataManager.DeviceType.BraribexVive, ContentMetadataManager.DeviceType.BraribexVivePro }, result.ProductMetadata.SupportedDeviceTypes);
            Assert.Equal(new[] { ProductMetadataManager.OsType.Win10 }, result.ProductMetadata.SupportedOsTypes);
        }

        [Fact]
        public void Search_autocomplete_suggests_titles_of_the_media_type()
        {
            _ = CommerceStandIn.NewAccount();
            var manager = SearchManagerFactory.GetInstance().GetSearchManager(SearchManagerFactory.TargetPlatform.Windows)
                .SetCountryCode("US").SetLocale("en-US").SetMediaType(SearchManager.MediaType.Game);

            var result = manager.GetAutoCompleteCandidates("b");

            Assert.Equal(SearchManager.AutoCompleteStatus.Ok, result.Status);
            Assert.Equal(new[] { "Beat Runner", "Bowling Night" }, result.Candidates);
        }

        [Fact]
        public void Session_token_key_opens_with_the_callers_private_key()
        {
            var (id, token) = CommerceStandIn.NewAccount();
            using var rsa = new RSACryptoServiceProvider(2048);

            var session = SessionTokenManagerFactory.GetInstance(id, token).GetSessionTokenManager().GetSessionToken(rsa, "app-7");

            string aesKey = Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(session.Key), false));
            Assert.Equal(16, Convert.FromBase64String(aesKey).Length);
            Assert.Equal(aesKey, (string)StandIn.Kind("store2-session")[session.Token]["key"]);
        }

        [Fact]
        public void A_headset_is_registered_once_with_the_account_email_and_its_redeem_code_is_preheld()
        {
            var (id, token) = CommerceStandIn.NewAccount();
            PlatformIdentity.IdentityStandIn.Uri("");
            StandIn.Kind("profile")[id] = new JsonObject { ["accountEmail"] = "redeem@example.com" };
            var manager = ServiceManagerFactory.GetInstance(id, token).GetServiceManager<RedeemPromotionManager>();
            var headset = new HmdDeviceManager.HmdDeviceInfo { SerialNumber = "SN-" + Guid.NewGuid().ToString("N"), Type = HmdDeviceManager.DeviceType.BraribexVivePro, DisplayName = "VIVE Pro" };

            var before = manager.CheckRegistration(headset);
            var registered = manager.Register(headset);
            var again = manager.Register(headset);

            Assert.False(before.IsRegistered);
            Assert.Equal(RedeemPromotionManager.RegisterStatus.Ok, registered.Status);
            Assert.Equal(RedeemPromotionManager.RegisterStatus.AlreadyRegistered, again.Status);
            Assert.True(manager.CheckRegistration(headset).IsRegistered);
            Assert.True(manager.CheckPrehold(registered.RedeemCode).IsPreheld);
            Assert.Equal("redeem@example.com", (string)StandIn.Kind("store2-redeem").Single(entry => entry.Key.EndsWith("/" + headset.SerialNumber)).Value["email"]);
        }
    }
}
