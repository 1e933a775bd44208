/*
 * Tests the partner content metadata manager obtained from ServiceManagerFactory. The constructor
 * points the content service setting at the applications path. It also sets the retry interval to
 * zero seconds, so failed fetches do not wait. A full sync fetches the app list and metadata, and
 * a later AsAvailable call is answered from what the full sync stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Partner;
using Braribex.Tellemex.Platform.Util;
using Xunit;

namespace Braribex.Tests.Platform
{
    public class PartnerTests
    {
        private const string ServiceUriKey = "BraribexTellemexPlatformPartnerUtomikContentServiceUri";

        public PartnerTests()
        {
            WebStandIn.Point(ServiceUriKey, "partner/utomik/v1/applications");
            Environment.SetEnvironmentVariable("BraribexTellemexPlatformPartnerUtomikConnectionRetryIntervalInSec", "0");
        }

        private static UtomikContentMetadataManager GetManager()
        {
            return ServiceManagerFactory.GetInstance("account-partner", "token-partner")
                .GetServiceManager<UtomikContentMetadataManager>();
        }

        [Fact]
        public void Catalogue_is_fetched_from_the_setting_and_then_served_from_the_cache()
        {
            var manager = GetManager();

            var appList = manager.GetAppList(ServiceManagerFactory.SyncType.FullSync);
            var metadata = manager.GetContentMetadataList(ServiceManagerFactory.SyncType.FullSync,
                new List<string> {"101", "103", "999"});
            // Asks for "101" after the full sync, and the status must still be Ok with that
            // entry's English title.
            var cached = manager.GetContentMetadataList(ServiceManagerFactory.SyncType.AsAvailable, new List<string> {"101"});

            Assert.Equal(new[] {"101", "102", "103"}, appList.AppList);
            Assert.Equal("lunar-base", Assert.Single(metadata.ContentMetadataList).Slug);
            Assert.Equal(ServiceManagerFactory.ResultStatus.Ok, cached.Status);
            Assert.Equal("Lunar Base", Assert.Single(cached.ContentMetadataList).Title["en_US"]);
        }

        [Fact]
        public void Missing_catalogue_is_reported_not_available()
        {
            // A path with no catalogue behind it makes the full sync report NotAvailable.
            WebStandIn.Point(ServiceUriKey, "partner/utomik/v1/none");

            Assert.Equal(ServiceManagerFactory.ResultStatus.NotAvailable,
                GetManager().GetAppList(ServiceManagerFactory.SyncType.FullSync).Status);
        }

        [Fact]
        public void Retry_settings_out_of_their_range_fall_back_to_the_preset()
        {
            // The value 999999 is out of range, so the getter returns the preset field. Zero is in
            // range and comes back as given.
            Environment.SetEnvironmentVariable("BraribexTellemexPlatformPartnerUtomikConnectionRetryIntervalInSec", "999999");
            Assert.Equal(FeatureFactory.Internal.PartnerUtomikConnectionRetryIntervalInSec,
                FeatureFactory.Internal.GetPartnerUtomikConnectionRetryIntervalInSec());
            Environment.SetEnvironmentVariable("BraribexTellemexPlatformPartnerUtomikConnectionRetryIntervalInSec", "0");
            Assert.Equal(0, FeatureFactory.Internal.GetPartnerUtomikConnectionRetryIntervalInSec());
        }
    }
}
