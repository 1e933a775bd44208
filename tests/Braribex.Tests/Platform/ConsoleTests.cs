using System;
using System.Threading.Tasks;
using Braribex.Stubs.WebServices;
using Braribex.Tellemex.Platform.Console;
using Braribex.Tests.PlatformIdentity;
using Xunit;

namespace Braribex.Tests.Platform
{
    [Collection("PlatformIdentity")]
    public class ConsoleTests
    {
        [Fact]
        public void Local_caller_gets_the_host_version_but_no_token_without_a_trusted_signature()
        {
            var name = "braribex-test-" + Guid.NewGuid().ToString("N");
            var provider = LocalControl.Provider.GetInstance(name);
            var client = LocalControl.Client.GetInstance(name);
            Assert.True(provider.Start());

            var version = client.GetHostV1Version();
            var token = client.GetUserV1UserAccessToken("public-id-1");
            Assert.True(provider.Stop());

            Assert.Equal(LocalControl.ClientGenericStatus.Ok, version.Status);
            Assert.False(string.IsNullOrWhiteSpace(version.Version));
            Assert.Equal(LocalControl.ClientGenericStatus.InsufficientPermission, token.Status);
            Assert.Equal(LocalControl.ClientGenericStatus.InvalidData, client.GetUserV1UserAccessToken(" ").Status);
        }

        [Fact]
        public async Task Local_caller_first_request_lists_the_signed_in_users_public_ids()
        {
            var accountId = IdentityStandIn.NewAccountId();
            await AccountStoreTests.ImportAsync(accountId, DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds());
            var name = "braribex-test-" + Guid.NewGuid().ToString("N");
            var provider = LocalControl.Provider.GetInstance(name);
            Assert.True(provider.Start());

            var list = LocalControl.Client.GetInstance(name).GetUserV1List();
            Assert.True(provider.Stop());

            Assert.Equal(LocalControl.ClientGenericStatus.Ok, list.Status);
            Assert.Contains((string)StandIn.Kind("account")[accountId]["userId"], list.UserList);
        }

        [Fact]
        public void Local_caller_without_a_provider_finds_nothing_available()
        {
            var client = LocalControl.Client.GetInstance("braribex-test-" + Guid.NewGuid().ToString("N"));

            Assert.Equal(LocalControl.ClientGenericStatus.NotAvailable, client.GetUserV1List().Status);
        }

        [Fact]
        public void Remote_control_starts_and_stops_once_each()
        {
            var manager = RemoteControlManager.GetInstance();
            var config = new RemoteControlManager.RemoteControlConfig {Port = 0};

            Assert.True(manager.Start(config).Success);
            Assert.Equal(RemoteControlManager.RemoteControlStatus.ServerAlreadyStartedError, manager.Start(config).Status);
            Assert.Same(config, manager.GetCurrentConfig());
            Assert.True(manager.Stop().Success);
            Assert.Equal(RemoteControlManager.RemoteControlStatus.ServerAlreadyStoppedError, manager.Stop().Status);
        }
    }
}
