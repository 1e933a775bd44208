// Stands in for the account service ("BRARIBEX Account Service", a Windows service) and the
// sign-in agent program that the client in src/Braribex/Identity talks to over local RPC. It
// keeps the accounts it signed in in memory and issues random tokens of its own; it holds no real
// credentials. A sign-in makes a new account for the user of this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Braribex.Identity;
using Braribex.Identity.Protocol;
using Braribex.Identity.RpcLibrary;
using ProtoBuf;
using Account = Braribex.Identity.Protocol.Account;

namespace Braribex.Stubs.AccountService
{
    public class AccountService : IDisposable
    {
        public static readonly Guid Interface = new Guid("{78323803-786f-4f7b-908d-b2e89c41d45f}");
        public const string ServiceEndpoint = "12345";
        public static readonly string AgentEndpoint = "agent-" + Environment.ProcessId;
        private const long ExpiresInSeconds = 3600;

        private class Entry
        {
            public Account account;
            public string authToken;
            public Dictionary<string, string> data = new Dictionary<string, string>();
        }

        private readonly object _lock = new object();
        private readonly List<Entry> _accounts = new List<Entry>();
        private readonly List<TaskCompletionSource<SubscribeEventResponse>> _subscribers = new List<TaskCompletionSource<SubscribeEventResponse>>();
        private RpcServerApi _service;
        private RpcServerApi _agent;

        public static AccountService Start()
        {
            var s = new AccountService();
            s._service = new RpcServerApi(Interface, RpcProtseq.ncalrpc, ServiceEndpoint, s.OnServiceAsync);
            s._agent = new RpcServerApi(Interface, RpcProtseq.ncalrpc, AgentEndpoint, s.OnAgentAsync);
            return s;
        }

        /// <summary>
        /// Event subscriptions waiting for the next account change.
        /// </summary>
        public int Subscribers
        {
            get { lock (_lock) return _subscribers.Count; }
        }

        private async Task<byte[]> OnServiceAsync(byte[] bytes)
        {
            var req = Serializer.Deserialize<Request>(new MemoryStream(bytes));
            switch (req.method)
            {
                case RequestMethodType.SubscribeEvent:
                    var tcs = new TaskCompletionSource<SubscribeEventResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
                    lock (_lock) _subscribers.Add(tcs);
                    return ToBytes(await tcs.Task);
                case RequestMethodType.GetAccountsByType:
                    var list = new GetAccountsByTypeResponse();
                    lock (_lock) list.accounts.AddRange(_accounts.Where(e => e.account.type == req.getAccountsByType.accountType).Select(e => e.account));
                    return ToBytes(list);
                case RequestMethodType.AddAccount:
                    return ToBytes(new AddAccountResponse { result = (int)ResponseCode.INTERACTION_REQUIRED, options = AgentOptions() });
                case RequestMethodType.ChooseAccount:
                    return ToBytes(new ChooseAccountResponse { result = (int)ResponseCode.INTERACTION_REQUIRED, options = AgentOptions() });
                case RequestMethodType.RemoveAccount:
                    return ToBytes(new RemoveAccountResponse { result = Remove(req.removeAccount.account) });
                case RequestMethodType.GetAuthToken:
                    return ToBytes(GetAuthToken(req.getAuthToken, false));
                case RequestMethodType.InvalidateAuthToken:
                    return ToBytes(new InvalidateAuthTokenResponse { result = Update(req.invalidateAuthToken.account, e =>
                    {
                        if (e.authToken == req.invalidateAuthToken.authToken) e.authToken = null;
                    }) });
                case RequestMethodType.Cancel:
                    return ToBytes(new CancelResponse { options = AgentOptions() });
                case RequestMethodType.ManageAccount:
                    var manage = new ManageAccountResponse { result = Update(req.manageAccount.account, e => { }) };
                    manage.options.Add(Text("path", Path.Combine(AppContext.BaseDirectory, "AccountService" + (OperatingSystem.IsWindows() ? ".exe" : ""))));
                    return ToBytes(manage);
                case RequestMethodType.Ping:
                    return ToBytes(new PingResponse());
                case RequestMethodType.AddAccountExplicitly:
                    var added = new Entry { account = req.addAccountExplicitly.account };
                    SetData(added, req.addAccountExplicitly.options);
                    Add(added);
                    return ToBytes(new AddAccountExplicitlyResponse());
                case RequestMethodType.RemoveAccountExplicitly:
                    return ToBytes(new RemoveAccountExplicitlyResponse { result = Remove(req.removeAccountExplicitly.account) });
                case RequestMethodType.SetAccountData:
                    var set = req.setAccountData;
                    return ToBytes(new SetAccountDataResponse { result = Update(set.account, e =>
                    {
                        e.account.displayName = set.account.displayName;
                        e.account.profilePictureUrl = set.account.profilePictureUrl;
                        SetData(e, set.options);
                    }) });
                case RequestMethodType.GetAccountData:
                    var data = new GetAccountDataResponse();
                    data.result = Update(req.getAccountData.account, e =>
                    {
                        data.account = e.account;
                        data.options.AddRange(e.data.Select(d => Text(d.Key, d.Value)));
                    });
                    return ToBytes(data);
                case RequestMethodType.SetAuthToken:
                    return ToBytes(new SetAuthTokenResponse { result = Update(req.setAuthToken.account, e => e.authToken = req.setAuthToken.authToken) });
                case RequestMethodType.PeekAuthToken:
                    var peek = new PeekAuthTokenResponse();
                    peek.result = Update(req.peekAuthToken.account, e => peek.authToken = e.authToken);
                    return ToBytes(peek);
                default:
                    return ToBytes(new PingResponse { result = (int)ResponseCode.BAD_REQUEST });
            }
        }

        /// <summary>
        /// The agent: what needs the user. Sign-in is granted to the user of this machine.
        /// </summary>
        private Task<byte[]> OnAgentAsync(byte[] bytes)
        {
            var req = Serializer.Deserialize<Request>(new MemoryStream(bytes));
            switch (req.method)
            {
                case RequestMethodType.Ping:
                case RequestMethodType.Cancel:
                    return Task.FromResult(ToBytes(new PingResponse()));
                case RequestMethodType.AddAccount:
                    var entry = new Entry
                    {
                        account = new Account { type = req.addAccount.accountType, name = NewSecret(16), displayName = Environment.UserName },
                        authToken = NewSecret(32)
                    };
                    SetData(entry, req.addAccount.options);
                    Add(entry);
                    var added = new AddAccountResponse();
                    added.options.Add(Text("accountId", entry.account.name));
                    added.options.Add(Text("authToken", entry.authToken));
                    added.options.Add(Text("displayName", entry.account.displayName));
                    added.options.AddRange(req.addAccount.options.Where(o => o.name == "scopes"));
                    return Task.FromResult(ToBytes(added));
                case RequestMethodType.ChooseAccount:
                    var choose = req.chooseAccount;
                    var chosen = new ChooseAccountResponse { result = (int)ResponseCode.ACCOUNT_NOT_FOUND };
                    lock (_lock)
                    {
                        var allowed = _accounts.Select(e => e.account).Where(a => choose.allowableAccountTypes.Contains(a.type)
                            || choose.allowableAccounts.Any(x => x.type == a.type && x.name == a.name)).ToList();
                        var pick = allowed.FirstOrDefault(a => a.type == choose.selectedAccount.type && a.name == choose.selectedAccount.name) ?? allowed.FirstOrDefault();
                        if (pick != null)
                        {
                            chosen.result = (int)ResponseCode.SUCCESS;
                            chosen.options.Add(Text("accountName", pick.name));
                            chosen.options.Add(Text("accountType", pick.type));
                        }
                    }
                    return Task.FromResult(ToBytes(chosen));
                case RequestMethodType.GetAuthToken:
                    return Task.FromResult(ToBytes(GetAuthToken(req.getAuthToken, true)));
                default:
                    return Task.FromResult(ToBytes(new PingResponse { result = (int)ResponseCode.BAD_REQUEST }));
            }
        }

        /// <summary>
        /// The kept token, or a new one when it was invalidated or the agent signs in again;
        /// "reAuth" sends the call to the agent.
        /// </summary>
        private GetAuthTokenResponse GetAuthToken(GetAuthTokenRequest req, bool fromAgent)
        {
            var response = new GetAuthTokenResponse();
            if (!fromAgent && req.options.Any(o => o.name == "reAuth" && o.nValue != 0))
            {
                response.result = (int)ResponseCode.INTERACTION_REQUIRED;
                response.options = AgentOptions();
                return response;
            }
            response.result = Update(req.account, e =>
            {
                if (fromAgent || e.authToken == null) e.authToken = NewSecret(32);
                response.options.Add(Text("authToken", e.authToken));
                response.options.Add(new Option { name = "expiresIn", nValue = (int)ExpiresInSeconds, type = OptionType.Integer });
            });
            return response;
        }

        private void Add(Entry entry)
        {
            lock (_lock)
            {
                _accounts.RemoveAll(e => Same(e.account, entry.account));
                _accounts.Add(entry);
            }
            RaiseAccountChanged(entry.account, "added");
        }

        private int Remove(Account account)
        {
            int removed;
            lock (_lock) removed = _accounts.RemoveAll(e => Same(e.account, account));
            if (removed == 0) return (int)ResponseCode.ACCOUNT_NOT_FOUND;
            RaiseAccountChanged(account, "removed");
            return (int)ResponseCode.SUCCESS;
        }

        private int Update(Account account, Action<Entry> change)
        {
            lock (_lock)
            {
                var entry = _accounts.FirstOrDefault(e => Same(e.account, account));
                if (entry == null) return (int)ResponseCode.ACCOUNT_NOT_FOUND;
                change(entry);
                return (int)ResponseCode.SUCCESS;
            }
        }

        private void RaiseAccountChanged(Account account, string action)
        {
            List<TaskCompletionSource<SubscribeEventResponse>> waiting;
            lock (_lock)
            {
                waiting = new List<TaskCompletionSource<SubscribeEventResponse>>(_subscribers);
                _subscribers.Clear();
            }
            foreach (var tcs in waiting)
            {
                var ev = new SubscribeEventResponse { category = EventCategories.AccountEvent, eventId = 1 };
                ev.options.Add(Text("accountType", account.type));
                ev.options.Add(Text("accountName", account.name));
                ev.options.Add(Text("action", action));
                tcs.TrySetResult(ev);
            }
        }

        private static void SetData(Entry entry, List<Option> options)
        {
            foreach (var option in options)
            {
                entry.data[option.name] = option.sValue;
            }
        }

        private static List<Option> AgentOptions()
        {
            return new List<Option>
            {
                Text("path", Path.Combine(AppContext.BaseDirectory, "AccountService" + (OperatingSystem.IsWindows() ? ".exe" : ""))),
                Text("eventName", "AccountAgentReady-" + AgentEndpoint),
                Text("endpoint", AgentEndpoint),
            };
        }

        private static Option Text(string name, string value)
        {
            return new Option { name = name, sValue = value, type = OptionType.String };
        }

        private static bool Same(Account a, Account b)
        {
            return a.type == b.type && a.name == b.name;
        }

        private static string NewSecret(int bytes)
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
        }

        private static byte[] ToBytes<T>(T message)
        {
            var stream = new MemoryStream();
            Serializer.Serialize(stream, message);
            return stream.ToArray();
        }

        /// <summary>
        /// Stops listening; pending event subscriptions end without a reply.
        /// </summary>
        public void Dispose()
        {
            _service.Dispose();
            _agent.Dispose();
            lock (_lock)
            {
                _subscribers.ForEach(t => t.TrySetCanceled());
                _subscribers.Clear();
            }
        }
    }
}
