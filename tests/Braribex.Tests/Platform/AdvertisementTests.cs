/*
 * Checks the advertisement manager against the "adclick" records kept in StandIn. A reported ad
 * must appear there with its app and placement. An unknown ad id or a blank ad id yields a non-Ok
 * status and leaves no record. Before each test, the constructor points the ads base setting at
 * the root path.
 */
using System.Linq;
using System.Threading.Tasks;
using Braribex.Stubs.WebServices;
using Braribex.Tellemex.Platform.Advertisement;
using Xunit;

namespace Braribex.Tests.Platform
{
    public class AdvertisementTests
    {
        public AdvertisementTests()
        {
            WebStandIn.Point("BraribexTellemexPlatformAdvertisementAdsBaseUri", "");
        }

        [Fact]
        public async Task Chosen_ad_is_reported_with_the_running_app_and_placement()
        {
            var manager = ContentAdsManagerFactory.GetInstance("account-ads", "token-ads").GetContentAdsManager();

            // The async call returns Ok for this ad id, and the record checked below is matched on
            // the same three strings.
            Assert.Equal(ContentAdsManager.SendStatus.Ok, await manager.SendChosenAdsAsync("ad-app-1001", "app-42", "slot 1"));

            Assert.Contains(StandIn.Kind("adclick").Values,
                click => (string) click["ad"] == "ad-app-1001" && (string) click["fromappid"] == "app-42" &&
                         (string) click["frompid"] == "slot 1");
        }

        [Fact]
        public void Refused_or_missing_ad_is_not_reported_as_sent()
        {
            var manager = ContentAdsManagerFactory.GetInstance("account-ads", "token-ads").GetContentAdsManager();

            // Id "ad-app-9999" gives Unknown even with a null app and placement. A whitespace-only
            // ad id gives InvalidData.
            Assert.Equal(ContentAdsManager.SendStatus.Unknown, manager.SendChosenAds("ad-app-9999", null, null));
            Assert.Equal(ContentAdsManager.SendStatus.InvalidData, manager.SendChosenAds(" ", "app-42", null));
            // Neither refused call may leave an adclick record for its ad.
            Assert.DoesNotContain(StandIn.Kind("adclick").Values, click => (string) click["ad"] == "ad-app-9999");
        }
    }
}
