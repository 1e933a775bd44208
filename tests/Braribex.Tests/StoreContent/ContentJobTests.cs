using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Store;
using Braribex.Vita.Core.Json;
using Xunit;

namespace Braribex.Tests.StoreContent
{
    /// <summary>One test per job, through the library's own factories, against the stand-in.</summary>
    public class ContentJobTests
    {
        [Fact]
        public void CountrySettingsFetchListAndRegister()
        {
            var (id, token) = ContentStandIn.NewAccount();
            var manager = CountrySettingManagerFactory.GetInstance(id, token).GetCountrySettingManager();

            var settings = manager.GetCountrySettings();
            Assert.Equal("US", settings.GetCountryCode());
            Assert.Equal(new Uri(WebStandIn.BaseUri), settings.GetServiceBaseUri("drm"));
            Assert.Contains(manager.GetSupportedCountryList(), c => c.CountryCodeAlpha2 == "QZ" && c.CountryName == "Quartz Isles");
            Assert.Equal(CountrySettingManager.RegisterStatus.Ok, manager.Register("QZ"));
            Assert.Equal(CountrySettingManager.RegisterStatus.InvalidCountry, manager.Register("XX"));
        }

        [Fact]
        public void CountrySettingsCarryTheRegisteredCountryAndItsCurrency()
        {
            var (id, token) = ContentStandIn.NewAccount();
            var manager = CountrySettingManagerFactory.GetInstance(id, token).GetCountrySettingManager();

            Assert.Equal(CountrySettingManager.RegisterStatus.Ok, manager.Register("DE"));
            var settings = manager.GetCountrySettings();

            Assert.Equal("DE", settings.GetCountryCode());
            Assert.Equal("EUR", JsonFactory.GetInstance().GetJsonObject(settings.Get("currency")).ParseString("name"));
        }

        [Fact]
        public void InstallSeatsListAndClear()
        {
            var (id, token) = ContentStandIn.NewAccount();
            ContentStandIn.Post("stand-in/store1/install/inst-" + id, new System.Text.Json.Nodes.JsonObject
            {
                ["accountId"] = id, ["appId"] = "app-orchard", ["hmdId"] = "hmd-1", ["installId"] = "inst-" + id, ["installTime"] = 1700000000000
            });
            var manager = ContentSeatManagerFactory.GetInstance(id, token).GetContentSeatManager();

            var seat = Assert.Single(manager.GetContentSeatList("app-orchard"));
            Assert.Equal("hmd-1", seat.HmdId);
            Assert.True(manager.ClearSeat(seat));
            Assert.Empty(manager.GetContentSeatList("app-orchard"));
        }

        [Fact]
        public void ContentKeyServesPublicKeyButLicenceServerRefuses()
        {
            var (id, token) = ContentStandIn.NewAccount();
            var manager = ContentKeyManagerFactory.GetInstance(id, token).GetContentKeyManager();

            Assert.StartsWith("-----BEGIN PUBLIC KEY-----", manager.GetPublicKey("app-orchard"));
            var licence = manager.GetLicense("app-orchard");
            Assert.Equal(ContentKeyManager.LicenseStatus.NotOwner, licence.Status);
            Assert.Contains("400.200", licence.RawData);
            Assert.NotEqual(ContentKeyManager.WrapperKeyStatus.Ok, manager.GetWrapperKey("app-orchard").Status);
            Assert.True(manager.FlushLicense("app-orchard"));
            Assert.True(manager.RemoveLicense("app-orchard"));
        }

        [Fact]
        public void LicensingV2ListsOwnedAppsAndHidesThem()
        {
            var (id, token) = ContentStandIn.NewAccount();
            ContentStandIn.Own(id, "app-orchard");
            var manager = ContentLicensingManagerV2Factory.GetInstance(id, token).GetContentLicensingManager();

            Assert.False(Assert.Single(manager.LoadContentLicensingList()).IsHidden);
            Assert.True(manager.SetContentVisibility("app-orchard", ContentLicensingManagerV2.Visibility.Hidden));
            Assert.True(Assert.Single(manager.LoadContentLicensingList()).IsHidden);
            Assert.True(manager.SetContentVisibility("app-orchard", ContentLicensingManagerV2.Visibility.Visible));
            Assert.False(Assert.Single(manager.LoadContentLicensingList()).IsHidden);
        }

        [Fact]
        public void LicensingV2ReadsACachedBetaLicenceAsTheServiceSentIt()
        {
            var (id, token) = ContentStandIn.NewAccount();
            ContentStandIn.Post("stand-in/store1/owned/" + id + "-app-orchard",
                new System.Text.Json.Nodes.JsonObject { ["accountId"] = id, ["appId"] = "app-orchard", ["createdDate"] = 1700000000000, ["beta"] = true });
            var manager = ContentLicensingManagerV2Factory.GetInstance(id, token).GetContentLicensingManager();

            var fetched = Assert.Single(manager.LoadContentLicensingList(ContentLicensingManagerV2.SyncType.FullSync));
            var cached = Assert.Single(manager.LoadContentLicensingList(ContentLicensingManagerV2.SyncType.UseCache));

            Assert.Equal(ContentLicensingManagerV2.LicensingType.BetaTestingUser, fetched.Licensing);
            Assert.Equal(fetched.Licensing, cached.Licensing);
        }

#pragma warning disable CS0618
        [Fact]
        public void LicensingV1ListsOwnedApps()
        {
            var (id, token) = ContentStandIn.NewAccount();
            ContentStandIn.Own(id, "app-skyline");

            var list = ContentLicensingManagerFactory.GetInstance(id, token).GetContentLicensingManager().LoadContentLicensingList();

            Assert.Equal("app-skyline", Assert.Single(list).AppId);
        }
#pragma warning restore CS0618

        [Fact]
        public void DescendantListsDlcIds()
        {
            var (id, token) = ContentStandIn.NewAccount();

            var info = ContentDescendantManagerFactory.GetInstance(id, token).GetContentDescendantManager().LoadContentDescendant("app-orchard");

            Assert.Equal("app-orchard-dlc-harvest", Assert.Single(info.SubAppList));
        }

        [Fact]
        public void MetadataGivesTitleAuthorImageAndHeadsets()
        {
            var (id, token) = ContentStandIn.NewAccount();

            var list = ContentMetadataManagerFactory.GetInstance(id, token)
                .GetContentMetadataManager(new List<string> { "app-orchard", "app-orchard-dlc-harvest" })
                .SetLocale("en_US").LoadContentMetadataList();

            var orchard = list.Single(m => m.Id == "app-orchard");
            Assert.Equal("Orchard Run", orchard.Title.Get("en_US"));
            Assert.Equal("Lantern Works", orchard.Author.Get("en_US"));
            Assert.Equal(2, orchard.SupportedDeviceTypes.Count);
            Assert.EndsWith("harvest-medium.png", list.Single(m => m.Id == "app-orchard-dlc-harvest").ImageUri.Get("en_US").ToString());
        }

        [Fact]
        public void RevisionV1ReportsNewerVersion()
        {
            var (id, token) = ContentStandIn.NewAccount();
            ContentStandIn.Own(id, "app-orchard");

            var list = ContentRevisionManagerFactory.GetInstance(id, token)
                .GetContentRevisionManager(new List<ContentRevisionManager.ContentRevisionInfo>()).LoadContentRevisionList();

            var update = Assert.Single(list);
            Assert.Equal("app-orchard", update.AppId);
            Assert.Equal(7, update.AppVersion);
        }

        [Fact]
        public void RevisionV2ReadsEveryPage()
        {
            var (id, token) = ContentStandIn.NewAccount();
            foreach (string app in new[] { "app-orchard", "app-orchard-dlc-harvest", "app-skyline" })
            {
                ContentStandIn.Own(id, app);
            }

            var list = ContentRevisionManagerV2Factory.GetInstance(id, token).GetContentRevisionManager().LoadContentRevisionList();

            Assert.Equal(new[] { "app-orchard", "app-orchard-dlc-harvest", "app-skyline" }, list.Select(r => r.AppId).OrderBy(a => a));
        }

        [Fact]
        public void RevisionV2KeepsItsCacheWhenTheFirstPageFails()
        {
            var (id, token) = ContentStandIn.NewAccount();
            ContentStandIn.Own(id, "app-orchard");
            var manager = ContentRevisionManagerV2Factory.GetInstance(id, token).GetContentRevisionManager();
            Assert.Single(manager.LoadContentRevisionList(ContentRevisionManagerV2.SyncType.FullSync));

            ContentStandIn.Fault(id, 500);
            manager.LoadContentRevisionList(ContentRevisionManagerV2.SyncType.DiffSync);

            Assert.Equal("app-orchard", Assert.Single(manager.LoadContentRevisionList(ContentRevisionManagerV2.SyncType.UseCache)).AppId);
        }

#pragma warning disable CS0618
        [Fact]
        public void PlaytimeV1SendsAndReadsLast()
        {
            var (id, token) = ContentStandIn.NewAccount();
            var updater = ContentPlaytimeUpdaterFactory.GetInstance(id, token).GetContentPlaytimeUpdater();

            updater.AddPlaytime(new ContentPlaytimeUpdater.ContentPlaytimeInfo { AppId = "app-orchard", StartTime = 1000, EndTime = 5000, Status = "end" });
            Assert.Equal(ContentPlaytimeUpdater.SendStatus.Ok, updater.SendPlaytime());
            var last = updater.ReceiveLastPlaytime("app-orchard");

            Assert.Equal(ContentPlaytimeUpdater.ReceiveStatus.Ok, last.Status);
            Assert.Equal(5000, last.EndTime);
        }
#pragma warning restore CS0618

        [Fact]
        public void PlaytimeV2HeartBeatAndPlaytime()
        {
            var (id, token) = ContentStandIn.NewAccount();
            var updater = ContentPlaytimeUpdaterV2Factory.GetInstance(id, token).GetContentPlaytimeUpdater();
            var beat = new ContentPlaytimeUpdaterV2.ContentHeartBeatInfo { AppId = "app-skyline", ProcessName = "skyline.exe" };

            Assert.NotEqual(ContentPlaytimeUpdaterV2.ReceiveStatus.Ok, updater.CheckHeartBeat(beat).Status);
            Assert.Equal(60000, updater.SendKeepHeartBeat(beat).TimeToLiveInMilli);
            Assert.Equal(ContentPlaytimeUpdaterV2.ReceiveStatus.Ok, updater.CheckHeartBeat(beat).Status);
            Assert.Equal(ContentPlaytimeUpdaterV2.SendStatus.Ok, updater.SendStopHeartBeat(beat));
            Assert.NotEqual(ContentPlaytimeUpdaterV2.ReceiveStatus.Ok, updater.CheckHeartBeat(beat).Status);

            updater.AddPlaytime(new ContentPlaytimeUpdaterV2.ContentPlaytimeInfo { AppId = "app-skyline", StartTime = 2000, EndTime = 9000, Status = "end" });
            Assert.Equal(ContentPlaytimeUpdaterV2.SendStatus.Ok, updater.SendPlaytime());
            var last = updater.ReceiveLastPlaytime("app-skyline");
            Assert.Equal((2000L, 9000L), (last.StartTime, last.EndTime));
        }

        [Fact]
        public void BundledContentReadsManifestAndClaimsOffer()
        {
            var (id, token) = ContentStandIn.NewAccount();
            var manager = BundledContentManagerFactory.GetInstance(id, token).GetBundledContentManager();
            DirectoryInfo folder = Directory.CreateTempSubdirectory("store1-bundle");
            File.WriteAllText(Path.Combine(folder.FullName, "preloaded_contents_v2.json"),
                "{\"contents\":[{\"appId\":\"app-skyline\",\"offerId\":\"offer-skyline-bundle\",\"productId\":\"app-skyline\"}]}");

            var content = Assert.Single(manager.LoadBundledContentList(folder));

            Assert.Equal(BundledContentManager.RegisterStatus.Ok, manager.RegisterBundledContentToUser(content));
            content.OfferId = "offer-unknown";
            Assert.Equal(BundledContentManager.RegisterStatus.InvalidOffer, manager.RegisterBundledContentToUser(content));
        }

        [Fact]
        public void AccountsSharingTheirFirstEightCharactersGetTheirOwnFactories()
        {
            var (aId, aToken) = WebStandIn.NewAccount("samepfx-");
            var (bId, bToken) = WebStandIn.NewAccount("samepfx-");

            Assert.NotSame(BundledContentManagerFactory.GetInstance(aId, aToken), BundledContentManagerFactory.GetInstance(bId, bToken));
            Assert.NotSame(NotificationManagerFactory.GetInstance(aId, aToken), NotificationManagerFactory.GetInstance(bId, bToken));
        }

        [Fact]
        public void ClientPackageEndOfLife()
        {
            var manager = ClientPackageManagerFactory.GetInstance().GetClientPackageManager();

            Assert.True(manager.CheckIfPackageEol(new ClientPackageManager.ClientContextInfo { PackageName = "tellemex-client", PackageVersion = "1.1.0" }).IsEol);
            Assert.False(manager.CheckIfPackageEol(new ClientPackageManager.ClientContextInfo { PackageName = "tellemex-client", PackageVersion = "2.0.0" }).IsEol);
        }

        [Fact]
        public void ClientProfileTags()
        {
            var tags = ClientProfileFactory.GetInstance().GetClientProfile().GetTags();

            Assert.Contains(Environment.Is64BitOperatingSystem ? "osbits:64" : "osbits:32", tags);
        }

        [Fact]
        public void ContentChannels()
        {
            var (id, token) = ContentStandIn.NewAccount();
            var manager = ServiceManagerFactory.GetInstance(id, token).GetServiceManager<ContentChannelManager>();

            var result = manager.GetContentChannelList(new List<string> { "app-orchard", "app-skyline" });

            Assert.Equal(ServiceManagerFactory.ResultStatus.Ok, result.Status);
            Assert.Equal(new[] { ContentChannelManager.ChannelType.TellemexStore, ContentChannelManager.ChannelType.TellemexArcade },
                result.ContentList.Single(c => c.AppId == "app-orchard").ChannelList);
        }

        [Fact]
        public void ContentChannelsForAnAppAskedTwice()
        {
            var (id, token) = ContentStandIn.NewAccount();
            var manager = ServiceManagerFactory.GetInstance(id, token).GetServiceManager<ContentChannelManager>();
            var twice = new List<string> { "app-orchard", "app-orchard" };

            Assert.Equal(ServiceManagerFactory.ResultStatus.Ok, manager.GetContentChannelList(twice).Status);
            Assert.Equal(ServiceManagerFactory.ResultStatus.Ok, manager.GetContentChannelList(ServiceManagerFactory.SyncType.FullSync, twice, "beta").Status);
        }

        [Fact]
        public void SdkConsentFormTitleAndAnswers()
        {
            var (id, token) = ContentStandIn.NewAccount();
            var manager = ServiceManagerFactory.GetInstance(id, token).GetServiceManager<ContentConsentManager>();

            var form = manager.GetContentConsentForm(ServiceManagerFactory.SyncType.FullSync);
            Assert.Equal(ContentConsentManager.GetContentConsentFormStatus.Ok, form.Status);
            Assert.Equal(ContentConsentManager.CheckContentConsentFormStatus.Ok, manager.CheckContentConsentForm().Status);
            Assert.Equal("Orchard Run", manager.GetContentTitle(ServiceManagerFactory.SyncType.FullSync, "app-orchard", "ck-orchard").Title.Get("en_US"));

            var answers = new List<ContentConsentManager.Answer> { new ContentConsentManager.Answer { Id = "usage-stats", Status = ContentConsentManager.AnswerStatus.Agree } };
            Assert.Equal(ContentConsentManager.SetContentConsentAnswerListStatus.Ok, manager.SetContentConsentAnswerList("app-orchard", "ck-orchard", answers).Status);
            var read = manager.GetContentConsentAnswerList("app-orchard", "ck-orchard", new List<string> { "usage-stats" });
            Assert.Equal(ContentConsentManager.AnswerStatus.Agree, Assert.Single(read.AnswerList).Status);
        }

        [Fact]
        public void SdkConsentTitleIsServedFromTheCacheOnceFetched()
        {
            var (id, token) = ContentStandIn.NewAccount();
            var manager = ServiceManagerFactory.GetInstance(id, token).GetServiceManager<ContentConsentManager>();
            Assert.Equal(ContentConsentManager.GetContentTitleStatus.Ok, manager.GetContentTitle(ServiceManagerFactory.SyncType.FullSync, "app-orchard", "ck-orchard").Status);

            ContentStandIn.Fault(id, 500);
            var cached = manager.GetContentTitle(ServiceManagerFactory.SyncType.PrefOnly, "app-orchard", "ck-orchard");

            Assert.Equal(ContentConsentManager.GetContentTitleStatus.Ok, cached.Status);
            Assert.Equal("Orchard Run", cached.Title.Get("en_US"));
        }

        [Fact]
        public void FriendsAndSocialEvents()
        {
            var (aliceId, aliceToken) = ContentStandIn.NewAccount();
            var (bobId, bobToken) = ContentStandIn.NewAccount();
            var alice = ServiceManagerFactory.GetInstance(aliceId, aliceToken).GetServiceManager<UserManager>();
            var bob = ServiceManagerFactory.GetInstance(bobId, bobToken).GetServiceManager<UserManager>();

            Assert.Equal(UserManager.CreateFriendRequestStatus.Ok, alice.CreateFriendRequest(bobId).Status);
            Assert.Equal(UserManager.CreateFriendRequestStatus.UserRequestAlready, alice.CreateFriendRequest(bobId).Status);
            Assert.Equal(1, bob.PullAllSocialEventCount().Count);
            var request = Assert.Single(bob.GetAllSocialEventList(ServiceManagerFactory.SyncType.FullSync).EventList);
            Assert.Equal(aliceId, request.Sender.PublicId);
            Assert.Equal(UserManager.SetSocialEventStatusStatus.Ok, bob.SetSocialEventStatus(new List<string> { request.Id }, UserManager.SocialEventStatus.Read).Status);
            Assert.Equal(UserManager.AcceptFriendRequestStatus.Ok, bob.AcceptFriendRequest(aliceId).Status);

            Assert.Equal(bobId, Assert.Single(alice.GetFriendList(ServiceManagerFactory.SyncType.FullSync).FriendList).PublicId);
            Assert.Equal(1, alice.GetUserProfile(ServiceManagerFactory.SyncType.FullSync).Profile.FriendCount);
            Assert.Equal("Wren", alice.GetUserProfileWith(ServiceManagerFactory.SyncType.FullSync, "u-wren").Profile.UserName);
            Assert.Contains(alice.SearchUserList("wre").SearchUserList, u => u.PublicId == "u-wren" && !u.IsFriend);
            Assert.Equal(UserManager.DeleteFriendStatus.Ok, alice.DeleteFriend(bobId).Status);
            Assert.Equal(UserManager.RejectFriendRequestStatus.RequestNotExist, bob.RejectFriendRequest(aliceId).Status);
        }
    }
}
