using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Identity;
using Braribex.Stubs.AccountService;
using Xunit;

namespace Braribex.Tests.Identity
{
    public class AccountServiceFixture : IDisposable
    {
        public AccountService Service = AccountService.Start();

        public void Dispose()
        {
            Service.Dispose();
        }
    }

    /// <summary>
    /// The client as ObveRio's AccountHelper creates and calls it, against the stand-in service
    /// (one class, so the tests that stop the service run alone).
    /// </summary>
    public class AccountManagerTests : IClassFixture<AccountServiceFixture>
    {
        private const string AccountType = "com.braribex.account";
        private readonly AccountServiceFixture _fixture;
        private readonly AccountManager _manager = new AccountManagerImpl();

        public AccountManagerTests(AccountServiceFixture fixture)
        {
            _fixture = fixture;
        }

        private class Callback : AccountManagerCallback
        {
            public readonly TaskCompletionSource<(ResponseCode, Bundle)> Done = new TaskCompletionSource<(ResponseCode, Bundle)>();

            public void callback(ResponseCode code, Bundle bundle)
            {
                Done.TrySetResult((code, bundle));
            }
        }

        private static (ResponseCode code, Bundle bundle) Call(Action<AccountManagerCallback> call)
        {
            var cb = new Callback();
            call(cb);
            Assert.True(cb.Done.Task.Wait(TimeSpan.FromSeconds(10)));
            return cb.Done.Task.Result;
        }

        private static Bundle ProgramBundle()
        {
            Bundle bundle = new BundleImpl();
            bundle.putString("clientId", "YOUR_CLIENT_ID");
            bundle.putStringArray("scopes", new[] { "birthday", "email" });
            return bundle;
        }

        private (ResponseCode code, Bundle bundle) SignIn()
        {
            return Call(cb => _manager.addAccount(AccountType, "default", ProgramBundle(), cb));
        }

        private Account SignedIn(out string token)
        {
            var (code, bundle) = SignIn();
            Assert.Equal(ResponseCode.SUCCESS, code);
            token = bundle.getString("authToken");
            return new Account { type = AccountType, name = bundle.getString("accountId") };
        }

        private string GetToken(Account account)
        {
            var (code, bundle) = Call(cb => _manager.getAuthToken(account, "default", ProgramBundle(), cb));
            Assert.Equal(ResponseCode.SUCCESS, code);
            return bundle.getString("authToken");
        }

        [Fact]
        public void SignIn_ThroughTheAgent_GivesAccountTokenAndKeepsClientIdAndScopes()
        {
            var (code, bundle) = SignIn();

            Assert.Equal(ResponseCode.SUCCESS, code);
            Assert.NotEmpty(bundle.getString("authToken"));
            Assert.Equal(new[] { "birthday", "email" }, bundle.getStringArray("scopes"));
            var account = new Account { type = AccountType, name = bundle.getString("accountId") };
            Assert.Equal("YOUR_CLIENT_ID", new AccountStoreManagerImpl().getAccountData(ref account).getString("clientId"));
        }

        [Fact]
        public void GetAccountsByType_ListsTheSignedInAccount()
        {
            var account = SignedIn(out _);

            Assert.Contains(_manager.getAccountsByType(AccountType), a => a.name == account.name);
        }

        [Fact]
        public void GetAuthToken_GivesTheSignInToken()
        {
            var account = SignedIn(out var token);

            Assert.Equal(token, GetToken(account));
        }

        [Fact]
        public void InvalidateAuthToken_MakesTheNextGetIssueANewToken()
        {
            var account = SignedIn(out var token);

            _manager.invalidateAuthToken(account, token);

            Assert.NotEqual(token, GetToken(account));
        }

        [Fact]
        public void RemoveAccount_TakesItOffTheList()
        {
            var account = SignedIn(out _);

            Assert.Equal(ResponseCode.SUCCESS, Call(cb => _manager.removeAccount(account, cb)).code);
            Assert.DoesNotContain(_manager.getAccountsByType(AccountType), a => a.name == account.name);
        }

        [Fact]
        public async Task AccountChangedEvent_ReachesTheSubscriber()
        {
            var received = new TaskCompletionSource<(EventType, Bundle)>();
            _manager.onAccountEvent += (type, bundle) => received.TrySetResult((type, bundle));
            Assert.True(SpinWait.SpinUntil(() => _fixture.Service.Subscribers > 0, TimeSpan.FromSeconds(5)));

            var account = SignedIn(out _);

            var (type, bundle) = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(EventType.ACCOUNT_CHANGED, type);
            Assert.Equal(account.name, bundle.getString("accountName"));
        }

        [Fact]
        public void SignIn_WithAnAuthenticatorReplyThatDoesNotDecode_ComesBackAsInvalidResponse()
        {
            string endpoint = "undecodable-" + Guid.NewGuid().ToString("N");
            using (new Braribex.Identity.RpcLibrary.RpcServerApi(AccountService.Interface, Braribex.Identity.RpcLibrary.RpcProtseq.ncalrpc, endpoint,
                _ => Task.FromResult(new byte[] { 0xFF, 0xFF, 0xFF })))
            {
                var (code, _) = Call(cb => new AuthenticatorClientImpl(endpoint).addAccount(AccountType, "default", ProgramBundle(), cb));

                Assert.Equal(ResponseCode.INVALID_RESPONSE, code);
            }
        }

        [Fact]
        public void SignIn_WithTheServiceNotAnswering_ComesBackAsServiceUnavailable()
        {
            _fixture.Service.Dispose();
            try
            {
                Assert.Equal(ResponseCode.SERVICE_UNAVAILABLE, SignIn().code);
            }
            finally
            {
                _fixture.Service = AccountService.Start();
            }
        }
    }
}
