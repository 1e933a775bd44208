using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Store;
using Xunit;

namespace Braribex.Tests.StorePart1
{
    /// <summary>The error paths the store managers check, grouped by rule.</summary>
    public class Store1ErrorTests
    {
        [Fact]
        public void TokenTheServiceRejectsOrBlankTokenGivesInvalidToken()
        {
            var (id, _) = Store1.NewAccount();
            var unknown = ServiceManagerFactory.GetInstance(id, "not-issued-by-the-service");

            Assert.Equal(ContentConsentManager.GetContentTitleStatus.InvalidToken,
                unknown.GetServiceManager<ContentConsentManager>().GetContentTitle(ServiceManagerFactory.SyncType.FullSync, "app-orchard", "ck-orchard").Status);
            Assert.Equal(ContentConsentManager.GetContentTitleStatus.InvalidToken,
                ServiceManagerFactory.GetInstance(id, " ").GetServiceManager<ContentConsentManager>().GetContentTitle(ServiceManagerFactory.SyncType.FullSync, "app-orchard", "ck-orchard").Status);
        }

        [Fact]
        public void NotFoundIsReportedAsNotAvailable()
        {
            var (id, token) = Store1.NewAccount();
            Store1.Fault(id, 404);

            Assert.Equal(UserManager.GetFriendListStatus.ServerNotAvailable,
                ServiceManagerFactory.GetInstance(id, token).GetServiceManager<UserManager>().GetFriendList(ServiceManagerFactory.SyncType.FullSync).Status);
        }

        [Fact]
        public void ServerErrorIsReportedAsServerError()
        {
            var (id, token) = Store1.NewAccount();
            Store1.Fault(id, 500);

            Assert.Equal(UserManager.GetFriendListStatus.ServerError,
                ServiceManagerFactory.GetInstance(id, token).GetServiceManager<UserManager>().GetFriendList(ServiceManagerFactory.SyncType.FullSync).Status);
            Assert.Equal(CountrySettingManager.RegisterStatus.ServerError,
                CountrySettingManagerFactory.GetInstance(id, token).GetCountrySettingManager().Register("US"));
        }

        [Fact]
        public void MissingOrBlankAccountGivesEmptyResults()
        {
            Assert.Empty(ContentSeatManagerFactory.GetInstance("", "token").GetContentSeatManager().GetContentSeatList("app-orchard"));
            Assert.Empty(ContentLicensingManagerV2Factory.GetInstance(" ", "token").GetContentLicensingManager().LoadContentLicensingList());
        }
    }
}
