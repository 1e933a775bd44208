/*
 * Sends account-store operations to the local service as synchronous RPC calls. Each public method
 * copies the Account and Bundle into a protobuf request and wraps it in a Request whose method tag
 * names the matching sub-message. It sends the bytes with clientApi.Execute and decodes the reply
 * as that operation's response type. RPC exceptions are logged, passed to ExceptionUtil.Assert and
 * rethrown, and a decoded result code goes to ExceptionUtil.Assert as well. Subclasses only supply
 * the RPC client; AccountStoreManagerImpl opens one on a fixed local endpoint.
 */
using System;
using System.IO;
using ProtoBuf;
using Braribex.Identity.Common.Log;
using Braribex.Identity.RpcLibrary;
using Braribex.Identity.RpcTransport;
using Braribex.Identity.Exceptions;
using Braribex.Identity.Protocol;

namespace Braribex.Identity
{
    internal abstract class AccountStoreManagerBase : AccountStoreManager
    {
        private static readonly Logger Log = Logger.GetInstance(typeof(AccountStoreManagerBase));

        /// <summary>
        /// Supplied by the concrete class; every call here goes through it, so it must be set
        /// before any public method runs.
        /// </summary>
        protected abstract RpcClientApi clientApi { get; }

        public void addAccountExplicitly(Account account, Bundle bundle)
        {
            Log.Debug("AccountStoreManager.addAccountExplicitly account={0}", account);
            // Sends name, type, display name and picture URL; removal, lookups and token calls
            // below send only name and type.
            var req = new Protocol.AddAccountExplicitlyRequest
            {
                account = new Protocol.Account {
                    name = account.name,
                    type = account.type,
                    displayName = account.displayName,
                    profilePictureUrl = account.profilePictureUrl
                }
            };
            // Every bundle entry goes out as a string option read with getString; an empty bundle
            // sends no options.
            foreach (String key in bundle.getKeys())
            {
                req.options.Add(new Protocol.Option
                {
                    name = key,
                    sValue = bundle.getString(key),
                    type = Protocol.OptionType.String
                });
            }
            // The method tag and the populated field must name the same operation, since the reply
            // is decoded as that operation's response type.
            var request = new Protocol.Request { method = Protocol.RequestMethodType.AddAccountExplicitly, addAccountExplicitly = req };
            Protocol.AddAccountExplicitlyResponse response = null;
            try
            {
                var responsebytea = clientApi.Execute(request.toByteArray());
                // Exceptions other than RpcException, including decoding errors, are not caught
                // here and reach the caller without being logged.
                response = Serializer.Deserialize<Protocol.AddAccountExplicitlyResponse>(new MemoryStream(responsebytea));
            }
            catch (RpcException e)
            {
                Log.Error("AccountStoreManager.addAccountExplicitly failed, exception: {0}", e);
                ExceptionUtil.Assert(e.RpcError);
                // If ExceptionUtil.Assert returns, throw; rethrows the original RpcException with
                // its stack trace intact.
                throw;
            }
            Log.Debug("AccountStoreManager.addAccountExplicitly returned, code={0}", response.result);
            // Reached only after a reply was decoded, so response is non-null here; the method
            // returns only if this call returns.
            ExceptionUtil.Assert(response.result);
        }

        public void removeAccountExplicitly(Account account, Bundle bundle)
        {
            Log.Debug("AccountStoreManager.removeAccountExplicitly account={0}", account);
            var req = new Protocol.RemoveAccountExplicitlyRequest
            {
                account = new Protocol.Account { name = account.name, type = account.type }
            };
            var request = new Protocol.Request { method = Protocol.RequestMethodType.RemoveAccountExplicitly, removeAccountExplicitly = req };
            Protocol.RemoveAccountExplicitlyResponse response = null;
            try
            {
                var responsebytea = clientApi.Execute(request.toByteArray());
                response = Serializer.Deserialize<Protocol.RemoveAccountExplicitlyResponse>(new MemoryStream(responsebytea));
            }
            catch (RpcException e)
            {
                Log.Error("AccountStoreManager.removeAccountExplicitly failed, exception: {0}", e);
                ExceptionUtil.Assert(e.RpcError);
                throw;
            }
            Log.Debug("AccountStoreManager.removeAccountExplicitly returned, code={0}", response.result);
            ExceptionUtil.Assert(response.result);
        }

        public void setAccountData(Account account, Bundle bundle)
        {
            Log.Debug("AccountStoreManager.setAccountData account={0}", account);
            var req = new Protocol.SetAccountDataRequest
            {
                account = new Protocol.Account
                {
                    name = account.name,
                    type = account.type,
                    displayName = account.displayName,
                    profilePictureUrl = account.profilePictureUrl
                }
            };
            foreach (String key in bundle.getKeys())
            {
                req.options.Add(new Protocol.Option
                {
                    name = key,
                    sValue = bundle.getString(key),
                    type = Protocol.OptionType.String
                });
            }
            var request = new Protocol.Request { method = Protocol.RequestMethodType.SetAccountData, setAccountData = req };
            Protocol.SetAccountDataResponse response = null;
            try
            {
                var responsebytea = clientApi.Execute(request.toByteArray());
                response = Serializer.Deserialize<Protocol.SetAccountDataResponse>(new MemoryStream(responsebytea));
            }
            catch (RpcException e)
            {
                Log.Error("AccountStoreManager.setAccountData failed, exception: {0}", e);
                ExceptionUtil.Assert(e.RpcError);
                throw;
            }
            Log.Debug("AccountStoreManager.setAccountData returned, code={0}", response.result);
            ExceptionUtil.Assert(response.result);
        }

        /// <summary>
        /// Looks up the account by name and type, writes the returned display name and picture URL
        /// back through the ref parameter, and returns the reply options as a new bundle.
        /// </summary>
        public Bundle getAccountData(ref Account account)
        {
            Log.Debug("AccountStoreManager.getAccountData account={0}", account.name);
            var bundle = new BundleImpl();
            var req = new Protocol.GetAccountDataRequest
            {
                account = new Protocol.Account { name = account.name, type = account.type }
            };
            var request = new Protocol.Request { method = Protocol.RequestMethodType.GetAccountData, getAccountData = req };
            Protocol.GetAccountDataResponse response = null;
            try
            {
                var responsebytea = clientApi.Execute(request.toByteArray());
                response = Serializer.Deserialize<Protocol.GetAccountDataResponse>(new MemoryStream(responsebytea));
            }
            catch (RpcException e)
            {
                Log.Error("AccountStoreManager.getAccountData failed, exception: {0}", e);
                ExceptionUtil.Assert(e.RpcError);
                throw;
            }
            Log.Debug("AccountStoreManager.getAccountData returned, code={0}", response.result);
            ExceptionUtil.Assert(response.result);
            // Written only from a decoded reply after the result check, so an RPC failure leaves
            // the caller's account untouched.
            account.profilePictureUrl = response.account.profilePictureUrl;
            account.displayName = response.account.displayName;
            foreach (Protocol.Option op in response.options)
            {
                switch (op.name) {
                case "scopes":
                    // scopes travels as one space-separated string and is split back into an
                    // array: "openid profile" gives two entries, while an empty value gives one
                    // empty entry.
                    bundle.putStringArray(op.name, op.sValue.Split(' '));
                    break;
                default:
                    // Any other option stays a string under its own name.
                    bundle.putString(op.name, op.sValue);
                    break;
                }
            }
            return bundle;
        }

        public void setAuthToken(Account account, string authTokenType, string authToken, DateTime timestamp, long expiresIn, Bundle bundle)
        {
            Log.Debug("AccountStoreManager.setAuthToken account={0} authTokenType={1}, timestamp={2}, expiresIn={3}", account, authTokenType, timestamp, expiresIn);
            // The timestamp is formatted with the invariant culture, so the text sent does not
            // depend on the machine's regional settings.
            var req = new Protocol.SetAuthTokenRequest
            {
                account = new Protocol.Account { name = account.name, type = account.type },
                authTokenType = authTokenType,
                authToken = authToken,
                timestamp = timestamp.ToString(Const.STD_DATETIME_FORMAT, System.Globalization.CultureInfo.InvariantCulture),
                expiresIn = expiresIn
            };
            // Extra options are sent as strings, as in addAccountExplicitly.
            foreach (String key in bundle.getKeys())
            {
                req.options.Add(new Protocol.Option
                {
                    name = key,
                    sValue = bundle.getString(key),
                    type = Protocol.OptionType.String
                });
            }
            var request = new Protocol.Request { method = Protocol.RequestMethodType.SetAuthToken, setAuthToken = req };
            Protocol.SetAuthTokenResponse response = null;
            try
            {
                var responsebytea = clientApi.Execute(request.toByteArray());
                response = Serializer.Deserialize<Protocol.SetAuthTokenResponse>(new MemoryStream(responsebytea));
            }
            catch (RpcException e)
            {
                Log.Error("AccountStoreManager.setAuthToken failed, exception: {0}", e);
                ExceptionUtil.Assert(e.RpcError);
                throw;
            }
            Log.Debug("AccountStoreManager.setAuthToken returned, code={0}", response.result);
            ExceptionUtil.Assert(response.result);
        }

        public string peekAuthToken(Account account, string authTokenType)
        {
            Log.Debug("AccountStoreManager.peekAuthToken account={0} authTokenType={1}", account.name, authTokenType);
            var req = new Protocol.PeekAuthTokenRequest
            {
                account = new Protocol.Account { name = account.name, type = account.type },
                authTokenType = authTokenType
            };
            var request = new Protocol.Request { method = Protocol.RequestMethodType.PeekAuthToken, peekAuthToken = req };
            Protocol.PeekAuthTokenResponse response = null;
            try
            {
                var responsebytea = clientApi.Execute(request.toByteArray());
                response = Serializer.Deserialize<Protocol.PeekAuthTokenResponse>(new MemoryStream(responsebytea));
            }
            catch (RpcException e)
            {
                Log.Error("AccountStoreManager.peekAuthToken failed, exception: {0}", e);
                ExceptionUtil.Assert(e.RpcError);
                throw;
            }
            Log.Debug("AccountStoreManager.peekAuthToken returned, code={0}", response.result);
            ExceptionUtil.Assert(response.result);
            // The token string is returned exactly as the reply carries it; no expiry check
            // happens here.
            return response.authToken;
        }
    }

    /// <summary>
    /// Binds the store manager to its own RPC client, created once per instance with the same
    /// interface GUID and endpoint that AccountManagerImpl uses.
    /// </summary>
    internal class AccountStoreManagerImpl : AccountStoreManagerBase
    {
        private Braribex.Identity.RpcTransport.RpcClientApi _clientApi = null;

        public AccountStoreManagerImpl()
        {
            // VerboseEnabled is set through the type name, so it is shared state and affects
            // RPC-library logging for every client in the process, not only this one.
            Braribex.Identity.RpcLibrary.Log.VerboseEnabled = true;
            Guid GUID = new Guid("{78323803-786f-4f7b-908d-b2e89c41d45f}");
            _clientApi = new RpcClientApi(GUID, RpcProtseq.ncalrpc, null, "12345");
            // Authentication is configured right after construction, before any Execute call can
            // use the client.
            _clientApi.AuthenticateAs(RpcClientApi.Self);
        }

        protected override RpcClientApi clientApi { get { return this._clientApi; } }
    }
}
