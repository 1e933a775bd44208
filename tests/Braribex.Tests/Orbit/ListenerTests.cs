using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Braribex.Stubs.WebServices;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Orbit;
using Braribex.Tellemex.Platform.Store;
using Braribex.Tests.PlatformIdentity;
using Xunit;

namespace Braribex.Tests.Orbit
{
    /// <summary>
    /// Each Orbit listener answers one request as the message proxy would hand it over. The native
    /// transport is Windows-only, so an in-memory transfer takes its place here.
    /// </summary>
    public class ListenerTests
    {
        private readonly string _id = "orbit-" + StandIn.NewToken();
        private readonly string _token = StandIn.NewToken();

        public ListenerTests()
        {
            WebStandIn.Point("BraribexTellemexPlatformStorePartnerBaseUri", "");
            WebStandIn.Point("BraribexTellemexPlatformStoreSubscriptionDispatcherBaseUri", "");
            WebStandIn.Point("BraribexTellemexPlatformEventBaseUri", "");
            StandIn.Kind("authkey")[_token] = new JsonObject { ["accountId"] = _id };
        }

        private class Transfer : Server.ITransfer
        {
            private readonly byte[] _request;
            public readonly List<byte[]> Responses = new List<byte[]>();

            public Transfer(string request)
            {
                _request = Encoding.UTF8.GetBytes(request);
            }

            public string Text(int i) => Encoding.UTF8.GetString(Responses[i]);

            public JsonNode Json(int i) => JsonNode.Parse(Text(i));

            public int NativeReceiveData(ref byte[] buffer, out int received) => throw new NotSupportedException();
            public int NativeReceiveVariLenData(ref byte[] buffer, out int received) => throw new NotSupportedException();
            public int NativeSendData(byte[] data, out int sent) => throw new NotSupportedException();
            public int NativeSendVariLenData(byte[] data, out int sent) => throw new NotSupportedException();

            public int ReceiveData(out byte[] buffer, out int received)
            {
                buffer = _request;
                received = _request.Length;
                return 1;
            }

            public int SendData(byte[] data, out int sent)
            {
                Responses.Add(data);
                sent = data.Length;
                return 1;
            }
        }

        private class Provider : IAccountProvider
        {
            private readonly AccountProxy _account;

            public Provider(string id, string token)
            {
                _account = new AccountProxy().SetFallbackAccountId(id).SetFallbackAccessToken(token);
            }

            public AccountProxy GetAccount() => _account;
        }

        private static Transfer Send(Server.IMessageListener listener, int messageId, string request)
        {
            var transfer = new Transfer(request);
            Assert.True(listener.OnMessageReceive(messageId, transfer));
            return transfer;
        }

        [Fact]
        public void Licence_request_is_refused_with_the_mapped_code()
        {
            WebStandIn.Point("BraribexTellemexPlatformStoreClientProfileUri", "api/dmvr/v1/profile-tag");
            ClientProfileFactory.GetInstance().GetClientProfile().Initialize();
            var listener = ContentKeyListenerFactory.GetInstance(_id, _token).GetContentKeyListener();

            var reply = Send(listener, (int)ContentKeyListener.MessageId.License2, "{\"appId\":\"app-orchard\"}");

            Assert.Equal("43200", (string)reply.Json(0)["code"]);
            Assert.Equal("", reply.Text(1));
        }

        [Fact]
        public void Legacy_listener_hands_out_the_app_public_key()
        {
            var listener = LegacyContentKeyListenerFactory.GetInstance().GetLegacyContentKeyListener().SetDataProvider(new Provider(_id, _token));

            var reply = Send(listener, (int)ContentKeyListener.MessageId.PublicKey, "{\"id\":\"app-orchard\"}");

            Assert.Equal((string)StandIn.Kind("store1-appkey")["app-orchard"]["publicKey"], (string)reply.Json(0)["publicKey"]);
        }

        [Fact]
        public async Task Name_and_avatar_requests_answer_the_profile_set_on_the_server()
        {
            var accountId = IdentityStandIn.NewAccountId();
            var token = (await IdentityStandIn.SignInAsync(accountId)).ParseString("access_token");
            var profile = (JsonObject)StandIn.Seed("identity")["accounts"]["seed-account-1"]["profile"].DeepClone();
            profile["publicName"] = "Iris O.";
            StandIn.Kind("profile")[accountId] = profile;
            var listener = UserProfileListenerFactory.GetInstance(accountId, token).GetUserProfileListener();

            var name = Send(listener, (int)UserProfileListener.MessageId.GetName, "");
            var avatar = Send(listener, (int)UserProfileListener.MessageId.GetAvatarUrl, "");

            Assert.Equal("Iris O.", name.Text(0));
            Assert.Equal((string)profile["profilePicture"]["imageHref"], avatar.Text(0));
        }

        [Fact]
        public async Task Legacy_public_id_request_answers_the_account_public_id()
        {
            var accountId = IdentityStandIn.NewAccountId();
            var token = (await IdentityStandIn.SignInAsync(accountId)).ParseString("access_token");
            var listener = new DefaultLegacyUserProfileListenerFactory.DefaultLegacyUserProfileListener().SetDataProvider(new Provider(accountId, token));

            var reply = Send(listener, (int)UserProfileListener.MessageId.GetPublicId, "");

            Assert.Equal((string)StandIn.Kind("account")[accountId]["userId"], reply.Text(0));
        }

        [Fact]
        public void Dlc_request_lists_the_unlicensed_dlc_of_an_unsubscribed_title()
        {
            var listener = UserDlcListenerFactory.GetInstance(_id, _token).GetUserDlcListener();

            var reply = Send(listener, (int)UserDlcListener.MessageId.GetDlcIsReady, "{\"parent_app_id\":\"app-orchard\"}");

            Assert.Equal(0, (int)reply.Json(0)["statusCode"]);
            var message = JsonNode.Parse((string)reply.Json(0)["message"]);
            Assert.Equal("false", (string)message["isContentSubscribed"]);
            Assert.Equal("[{\"appId\":\"app-orchard-dlc-harvest\",\"isAvailable\":false}]", message["dlcs"].ToJsonString());
        }

        [Fact]
        public void Legacy_dlc_request_without_parent_is_answered_50011()
        {
            var listener = new DefaultLegacyUserDlcListenerFactory.DefaultLegacyUserDlcListener().SetDataProvider(new Provider(_id, _token));

            var reply = Send(listener, (int)UserDlcListener.MessageId.GetDlcIsReady, "not json");

            Assert.Equal(50011, (int)reply.Json(0)["statusCode"]);
        }

        [Fact]
        public void Partner_user_token_comes_from_the_gateway()
        {
            var listener = PartnerListenerFactory.GetInstance(_id, _token).GetPartnerListener();

            var reply = Send(listener, (int)PartnerListener.MessageId.GetUserTokenMessage, "{\"appId\":\"app-orchard\",\"tokenType\":\"userToken\"}");

            Assert.Equal(0, (int)reply.Json(0)["statusCode"]);
            var token = (string)JsonNode.Parse((string)reply.Json(0)["message"])["token"];
            Assert.Equal(_id, (string)StandIn.Kind("store2-partner-user")[token]["accountId"]);
        }

        [Fact]
        public void Legacy_partner_readiness_echoes_the_request()
        {
            var listener = LegacyPartnerListenerFactory.GetInstance().GetLegacyPartnerListener();

            var reply = Send(listener, (int)PartnerListener.MessageId.GetUserTokenIsReadyMessage, "ready?");

            Assert.Equal("ready?", reply.Text(0));
        }

        [Fact]
        public void Sdk_event_is_uploaded_and_answered_0()
        {
            var listener = EventListenerFactory.GetInstance().GetEventListener();
            var appId = StandIn.NewToken();

            var reply = Send(listener, (int)EventListener.MessageId.CommitData,
                "{\"session_id\":\"s1\",\"api_name\":\"License.Get\",\"app_id\":\"" + appId + "\",\"api_result\":\"43200\"}");

            Assert.Equal(0, BitConverter.ToInt32(reply.Responses[0], 0));
            var sent = StandIn.Kind("event").Values.Single(e => (string)e["client_id"] == "com.braribex.tellemex.sdk" && (string)e["params"]["a0"] == appId);
            Assert.Equal("License.Get", (string)sent["params"]["ev"]);
            Assert.Equal("43200", (string)sent["params"]["a2"]);
        }

        [Fact]
        public void Install_check_says_not_installed()
        {
            var listener = ContentInstallListenerFactory.GetInstance().GetContentInstallListener();

            var reply = Send(listener, (int)ContentInstallListener.MessageId.CheckAppInstalled, "{\"appId\":\"app-orchard\"}");

            Assert.Equal("APP_NOT_INSTALLED", (string)reply.Json(0)["message"]);
        }

        [Fact]
        public void Runtime_mode_without_the_registry_value_is_desktop()
        {
            var listener = ClientProfileListenerFactory.GetInstance().GetClientProfileListener();

            var reply = Send(listener, (int)ClientProfileListener.MessageId.GetRuntimeMode, "");

            Assert.Equal(DefaultClientProfileListenerFactory.RuntimeModeDesktop, BitConverter.ToInt32(reply.Responses[0], 0));
        }
    }
}
