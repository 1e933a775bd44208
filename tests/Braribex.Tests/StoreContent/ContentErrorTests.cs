using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Store;
using Xunit;

namespace Braribex.Tests.StoreContent
{
    /// <summary>The error paths the store managers check, grouped by rule.</summary>
    public class ContentErrorTests
    {
        [Fact]
        public void TokenTheServiceRejectsOrBlankTokenGivesInvalidToken()
        {
            var (id, _) = ContentStandIn.NewAccount();
            var content = new BundledContentManager.BundledContentInfo { AppId = "app-skyline", OfferId = "offer-skyline-bundle", ProductId = "app-skyline" };

            Assert.Equal(BundledContentManager.RegisterStatus.InvalidToken,
                BundledContentManagerFactory.GetInstance(id, "not-issued-by-the-service").GetBundledContentManager().RegisterBundledContentToUser(content));
            Assert.Equal(ContentKeyManager.WrapperKeyStatus.InvalidToken,
                ContentKeyManagerFactory.GetInstance(id, " ").GetContentKeyManager().GetWrapperKey("app-orchard").Status);
        }

        [Fact]
        public void NotFoundIsReportedAsNotAvailable()
        {
            var (id, token) = ContentStandIn.NewAccount();
            ContentStandIn.Fault(id, 404);

            Assert.Equal(UserManager.GetFriendListStatus.ServerNotAvailable,
                ServiceManagerFactory.GetInstance(id, token).GetServiceManager<UserManager>().GetFriendList(ServiceManagerFactory.SyncType.FullSync).Status);
        }

        [Fact]
        public void ServerErrorIsReportedAsServerError()
        {
            var (id, token) = ContentStandIn.NewAccount();
            ContentStandIn.Fault(id, 500);

            Assert.Equal(UserManager.GetFriendListStatus.ServerError,
                ServiceManagerFactory.GetInstance(id, token).GetServiceManager<UserManager>().GetFriendList(ServiceManagerFactory.SyncType.FullSync).Status);
            Assert.Equal(CountrySettingManager.RegisterStatus.ServerError,
                CountrySettingManagerFactory.GetInstance(id, token).GetCountrySettingManager().Register("US"));
        }

        [Fact]
        public void BlankAccountGivesInvalidDataAndNoLicences()
        {
            var (id, token) = ContentStandIn.NewAccount();
            ContentStandIn.Own(id, "app-orchard");

            Assert.Equal(ContentKeyManager.LicenseStatus.InvalidData, ContentKeyManagerFactory.GetInstance(" ", token).GetContentKeyManager().GetLicense("app-orchard").Status);
            Assert.Empty(ContentLicensingManagerV2Factory.GetInstance(" ", token).GetContentLicensingManager().LoadContentLicensingList());
        }
    }
}
