using System;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Identity;
using Xunit;

namespace Braribex.Tests.PlatformIdentity
{
    [Collection("PlatformIdentity")]
    public class AccountStoreTests
    {
        internal static async Task<AccountManager> ImportAsync(string accountId, long expiryUtcInMilli)
        {
            var signIn = await IdentityStandIn.SignInAsync(accountId);
            var manager = AccountManager.GetInstance();
            Assert.True(manager.GetAccountImporter().SetId(accountId).SetAccessToken(signIn.ParseString("access_token"))
                .SetRefreshToken(signIn.ParseString("refresh_token")).SetTokenExpiryTimeUtcInMilli(expiryUtcInMilli).Import());
            return manager;
        }

        [Fact]
        public async Task Create_account_signs_in_and_lists_the_account()
        {
            IdentityStandIn.Uri("");
            IdentityStandIn.Login.Value = IdentityStandIn.NewAccountId();
            var manager = AccountManager.GetInstance<HeadlessAccountManager>();

            var result = await manager.CreateAccountAsync(CancellationToken.None);

            Assert.Equal(AccountManager.AccountStatus.Ok, result.Status);
            Assert.Equal(IdentityStandIn.Login.Value, result.AccountId);
            Assert.Contains(result.AccountId, manager.GetAccountIds());
            var account = manager.GetAccount(result.AccountId);
            Assert.Equal(result.AccountId, manager.VerifyAccount(account.GetAccessToken()).AccountId);
            Assert.True(account.GetTokenExpiryTimeUtcInMilli() > DateTimeOffset.UtcNow.AddMinutes(59).ToUnixTimeMilliseconds());
        }

        [Fact]
        public async Task Import_keeps_the_given_tokens()
        {
            var accountId = IdentityStandIn.NewAccountId();
            var expiry = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds();

            var account = (await ImportAsync(accountId, expiry)).GetAccount(accountId);

            Assert.Equal(expiry, account.GetTokenExpiryTimeUtcInMilli());
            Assert.True(account.TokenVerifyManually());
        }

        [Fact]
        public async Task Delete_account_drops_it_from_the_store()
        {
            var accountId = IdentityStandIn.NewAccountId();
            var manager = await ImportAsync(accountId, DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds());

            manager.DeleteAccount(accountId);

            Assert.DoesNotContain(accountId, manager.GetAccountIds());
            Assert.Null(manager.GetAccount(accountId));
        }

        [Fact]
        public async Task Expired_token_is_refreshed_with_a_new_one_for_the_same_account()
        {
            var accountId = IdentityStandIn.NewAccountId();
            var refreshed = new TaskCompletionSource<bool>();
            var manager = AccountManager.GetInstance();
            manager.OnAccountTokenRefreshed += id => { if (id == accountId) refreshed.TrySetResult(true); };
            await ImportAsync(accountId, DateTimeOffset.UtcNow.AddSeconds(-1).ToUnixTimeMilliseconds());
            var oldToken = manager.GetAccount(accountId).GetAccessToken();

            await manager.RefreshTokensManuallyAsync();

            Assert.Same(refreshed.Task, await Task.WhenAny(refreshed.Task, Task.Delay(30000)));
            var newToken = manager.GetAccount(accountId).GetAccessToken();
            Assert.NotEqual(oldToken, newToken);
            Assert.Equal(accountId, manager.VerifyAccount(newToken).AccountId);
        }
    }
}
