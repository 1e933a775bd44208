using System.Threading;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Auth;
using Xunit;

namespace Braribex.Tests.PlatformIdentity
{
    [Collection("PlatformIdentity")]
    public class OAuth2Tests
    {
        [Fact]
        public async Task Authorization_code_from_the_login_page_is_exchanged_for_the_accounts_tokens()
        {
            IdentityStandIn.Uri("");
            IdentityStandIn.Login.Value = IdentityStandIn.NewAccountId();
            var client = OAuth2Factory.GetInstance<HeadlessOAuth2Factory>().GetClient();

            var result = await client.AuthorizeAsync(CancellationToken.None);

            Assert.Equal(OAuth2Client.AuthorizeStatus.Ok, result.Status);
            Assert.Equal(IdentityStandIn.Login.Value, result.Token.Optional["account_id"]);
            Assert.Equal(3600, result.Token.ExpiresIn);
            Assert.Contains("email", result.Token.Scope);
        }

        private class NoBrowserOAuth2Factory : DefaultOAuth2Factory
        {
            protected override OAuth2Client OnGetClient(OAuth2Config config)
            {
                return new NoBrowserClient().Initialize(config);
            }

            private class NoBrowserClient : DefaultOAuth2Client
            {
                protected override bool LaunchUserAgentToAuthorize(System.Uri uri)
                {
                    return false;
                }
            }
        }

        [Fact]
        public void Authorization_without_a_browser_frees_the_redirect_port()
        {
            IdentityStandIn.Uri("");
            var client = OAuth2Factory.GetInstance<NoBrowserOAuth2Factory>().GetClient();
            int port = client.GetConfig().RedirectUri.Port;

            Assert.Equal(OAuth2Client.AuthorizeStatus.UnsupportedUserAgent, client.Authorize(CancellationToken.None).Status);

            Assert.True(SpinWait.SpinUntil(() =>
            {
                try
                {
                    var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
                    listener.Start();
                    listener.Stop();
                    return true;
                }
                catch (System.Net.Sockets.SocketException)
                {
                    return false;
                }
            }, System.TimeSpan.FromSeconds(6)));
        }

        [Fact]
        public async Task Refresh_token_gives_new_tokens_once()
        {
            var accountId = IdentityStandIn.NewAccountId();
            var signIn = await IdentityStandIn.SignInAsync(accountId);
            var client = OAuth2Factory.GetInstance().GetClient();

            var refreshed = await client.RefreshTokenAsync(signIn.ParseString("refresh_token"));
            var again = await client.RefreshTokenAsync(signIn.ParseString("refresh_token"));

            Assert.Equal(OAuth2Client.RefreshTokenStatus.Ok, refreshed.Status);
            Assert.Equal(accountId, refreshed.Token.Optional["account_id"]);
            Assert.NotEqual(signIn.ParseString("access_token"), refreshed.Token.AccessToken);
            Assert.Equal(OAuth2Client.RefreshTokenStatus.InvalidOldRefreshToken, again.Status);
        }

        [Fact]
        public async Task Verify_token_names_the_tokens_account()
        {
            var accountId = IdentityStandIn.NewAccountId();
            var accessToken = (await IdentityStandIn.SignInAsync(accountId)).ParseString("access_token");

            var result = OAuth2Factory.GetInstance().GetClient().VerifyToken(accessToken);

            Assert.Equal(OAuth2Client.VerifyTokenStatus.Ok, result.Status);
            Assert.Equal(accountId, result.Token.Optional["account_id"]);
        }
    }
}
