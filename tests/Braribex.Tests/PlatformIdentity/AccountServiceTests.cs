using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Braribex.Stubs.WebServices;
using Braribex.Tellemex.Platform.Identity;
using Xunit;

namespace Braribex.Tests.PlatformIdentity
{
    [Collection("PlatformIdentity")]
    public class AccountServiceTests
    {
        private static async Task<string> SignInAsync(string accountId)
        {
            return (await IdentityStandIn.SignInAsync(accountId)).ParseString("access_token");
        }

        [Fact]
        public async Task Account_metadata_names_the_profile_service()
        {
            var accountId = IdentityStandIn.NewAccountId();
            var token = await SignInAsync(accountId);

            var metadata = AccountMetadataManagerFactory.GetInstance(accountId, token).GetAccountMetadataManager().GetAccountMetadata();

            Assert.Equal(IdentityStandIn.Uri("SS/"), metadata.ProfileServiceBaseUri.ToString());
        }

        [Fact]
        public async Task Profile_v1_and_public_id_come_from_the_service_then_from_the_cache()
        {
            const string accountId = "seed-account-1";
            var token = await SignInAsync(accountId);
            var manager = AccountProfileManagerFactory.GetInstance(accountId, token).GetAccountProfileManager();

            var profile = manager.GetAccountProfile(AccountProfileManager.SyncType.FullSync);
            await IdentityStandIn.SendAsync(HttpMethod.Post, "SS/Profiles/v3/Me", token, "{\"displayName\":\"Renamed\"}");
            var cached = await manager.GetAccountProfileAsync(AccountProfileManager.SyncType.Local);

            Assert.Equal(accountId, profile.Id);
            Assert.Equal("First & Seed", profile.DisplayName);
            Assert.Equal(AccountProfileManager.ProviderType.Braribex, profile.AccountProvider);
            Assert.Equal("First & Seed", cached.DisplayName);
            Assert.Equal("pub-seed-account-1", manager.GetPublicId());
        }

        [Fact]
        public async Task Profile_v2_and_public_id_come_from_the_service_then_from_the_cache()
        {
            var accountId = IdentityStandIn.NewAccountId();
            var token = await SignInAsync(accountId);
            await IdentityStandIn.SendAsync(HttpMethod.Post, "SS/Profiles/v3/Me", token, "{\"firstName\":\"Ann\",\"username\":\"ann\",\"gender\":\"female\"}");
            var manager = ServiceManagerFactory.GetInstance(accountId, token).GetServiceManager<AccountProfileManagerV2>();

            var result = await manager.GetAccountProfileAsync(ServiceManagerFactory.SyncType.FullSync);
            await IdentityStandIn.SendAsync(HttpMethod.Post, "SS/Profiles/v3/Me", token, "{\"firstName\":\"Bob\"}");
            var cached = manager.GetAccountProfile(ServiceManagerFactory.SyncType.Async);
            var publicId = await manager.GetPublicIdAsync(ServiceManagerFactory.SyncType.FullSync);

            Assert.Equal(ServiceManagerFactory.ResultStatus.Ok, result.Status);
            Assert.Equal(accountId, result.Profile.Id);
            Assert.Equal("ann", result.Profile.UserName);
            Assert.Equal("Ann", cached.Profile.FirstName);
            Assert.Equal((string)StandIn.Kind("account")[accountId]["userId"], publicId.PublicId);
            Assert.Equal(publicId.PublicId, (await manager.GetPublicIdAsync()).PublicId);
        }

        [Fact]
        public async Task Profile_v2_refused_with_an_expired_token_leaves_the_cached_profile()
        {
            var accountId = IdentityStandIn.NewAccountId();
            var token = await SignInAsync(accountId);
            await IdentityStandIn.SendAsync(HttpMethod.Post, "SS/Profiles/v3/Me", token, "{\"firstName\":\"Ann\"}");
            var manager = ServiceManagerFactory.GetInstance(accountId, token).GetServiceManager<AccountProfileManagerV2>();
            Assert.Equal(ServiceManagerFactory.ResultStatus.Ok, (await manager.GetAccountProfileAsync(ServiceManagerFactory.SyncType.FullSync)).Status);

            await IdentityStandIn.ExpireAsync(token);
            var refused = await manager.GetAccountProfileAsync(ServiceManagerFactory.SyncType.FullSync);

            Assert.NotEqual(ServiceManagerFactory.ResultStatus.Ok, refused.Status);
            Assert.Equal("Ann", manager.GetAccountProfile(ServiceManagerFactory.SyncType.Async).Profile.FirstName);
        }

        [Fact]
        public async Task Device_profile_sent_is_listed_for_this_machine()
        {
            var accountId = IdentityStandIn.NewAccountId();
            var manager = ServiceManagerFactory.GetInstance(accountId, await SignInAsync(accountId)).GetServiceManager<DeviceProfileManager>();
            var sent = new DeviceProfileManager.DeviceProfile
            {
                CustomName = "rig", MachineId = Braribex.Vita.Core.Runtime.Platform.GetMachineId(),
                Platform = DeviceProfileManager.PlatformType.Windows, PlatformVersion = "10.0"
            };
            sent.AppList.Add(new DeviceProfileManager.AppInfo { App = DeviceProfileManager.AppType.TellemexDesktop, AppVersion = "1.2.3" });

            var status = await manager.SendDeviceProfileAsync(sent);
            var listed = manager.GetDeviceProfileList();

            Assert.Equal(ServiceManagerFactory.ResultStatus.Ok, status);
            var profile = Assert.Single(listed.ProfileList);
            Assert.Equal("rig", profile.CustomName);
            Assert.Equal("1.2.3", profile.AppList.Single().AppVersion);
        }
    }
}
