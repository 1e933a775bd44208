using System;
using System.Text.Json.Nodes;
using Braribex.Stubs.WebServices;

namespace Braribex.Tests.StoreCommerce
{
    /// <summary>
    /// Points the store commerce settings at the web stand-in and signs in fresh accounts there.
    /// </summary>
    internal static class CommerceStandIn
    {
        private static readonly Lazy<bool> s_pointed = new Lazy<bool>(() =>
        {
            foreach (string service in new[] { "Notification", "Order", "Partner", "ProductMetadata", "Quickpay", "RedeemPromotion", "Redeem", "Search", "SubscriptionDispatcher", "Subscription", "DownloadFile" })
            {
                WebStandIn.Point("BraribexTellemexPlatformStore" + service + "BaseUri", "/");
            }
            WebStandIn.Point("BraribexTellemexPlatformStoreDownloadNetMethodV2Uri", "api/netmethod/v2/pcclient");
            // The redeem registration reads the profile, which an account may have none of.
            Environment.SetEnvironmentVariable("BraribexTellemexPlatformIdentityAccountProfileConnectionRetryIntervalInSec", "0");
            foreach (string service in new[] { "Drm", "Ironhide", "Notification", "Order", "Partner", "Payment", "ProductMetadata", "Quickpay", "RedeemPromotion", "Subscription", "SubscriptionDispatcher" })
            {
                Environment.SetEnvironmentVariable("BraribexTellemexPlatformStore" + service + "ConnectionRetryIntervalInSec", "0");
            }
            return true;
        });

        /// <summary>A new account known to the stand-in: its id and its access token.</summary>
        public static (string Id, string Token) NewAccount()
        {
            _ = s_pointed.Value;
            return WebStandIn.NewAccount("store2-");
        }
    }
}
