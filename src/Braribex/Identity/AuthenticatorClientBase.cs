/*
 * Carries account operations to a service as protobuf messages over an RPC client that a subclass
 * supplies. Adding, choosing and removing accounts and fetching auth tokens flatten Bundle entries
 * into named options, wrap them in a Request with the matching method tag and send it
 * asynchronously; the method returns at once and a continuation later turns the RPC status and
 * decoded reply into a ResponseCode and Bundle for the callback, once per branch. Ping and cancel
 * instead block on the call and surface RPC failures as rethrown exceptions.
 * AuthenticatorClientImpl supplies the client for a caller-chosen endpoint.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Braribex.Identity.Common.Log;
using Braribex.Identity.RpcLibrary;
using Braribex.Identity.RpcTransport;
using Braribex.Identity.Exceptions;
using Braribex.Identity.Protocol;

namespace Braribex.Identity
{
    internal abstract class AuthenticatorClientBase : AuthenticatorClient
    {
        private static readonly Logger Log = Logger.GetInstance(typeof(AuthenticatorClientBase));

        /// <summary>
        /// Each operation reads this property to send its request, so a subclass must return a
        /// non-null client by then.
        /// </summary>
        protected abstract RpcClientApi clientApi { get; }

        /// <summary>
        /// Decodes a reply. One that does not decode is logged and answered INVALID_RESPONSE, so the
        /// callback is still called once.
        /// </summary>
        internal static bool TryDecodeReply<T>(byte[] reply, Logger log, string call, AccountManagerCallback callback, out T response)
        {
            try
            {
                // The whole reply array is wrapped in a MemoryStream and parsed as a T; any
                // exception, whatever its type, lands in the catch below.
                response = Serializer.Deserialize<T>(new MemoryStream(reply));
                return true;
            }
            catch (Exception e)
            {
                log.Error(call + " failed, unexpected error: {0}", e);
                callback.callback(ResponseCode.INVALID_RESPONSE, new BundleImpl());
                // An out parameter must be set on every path; default(T) is null for message
                // classes, so callers use response only when this returns true, as each caller
                // below does.
                response = default(T);
                return false;
            }
        }

        /// <summary>
        /// Sends an AddAccount request and reports asynchronously; accountType and authTokenType go
        /// in fixed fields and the bundle entries travel as options.
        /// </summary>
        public void addAccount(string accountType, string authTokenType, Bundle bundle, AccountManagerCallback callback)
        {
            Log.Debug("Authenticator.addAccount accountType={0}, authTokenType={1}", accountType, authTokenType);
            var req = new Protocol.AddAccountRequest
            {
                accountType = accountType,
                authTokenType = authTokenType
            };
            // Every bundle key becomes a string option. Scopes are a string array joined with
            // single spaces, so ["openid", "email"] is sent as "openid email"; other keys are read
            // with getString.
            foreach (String key in bundle.getKeys())
            {
                switch (key)
                {
                case "scopes":
                    req.options.Add(new Protocol.Option
                    {
                        name = key,
                        sValue = String.Join(" ", bundle.getStringArray(key)),
                        type = Protocol.OptionType.String
                    });
                    break;
                default:
                    req.options.Add(new Protocol.Option
                    {
                        name = key,
                        sValue = bundle.getString(key),
                        type = Protocol.OptionType.String
                    });
                    break;
                }
            }
            // The method tag and the addAccount field are set together; every operation in this
            // class pairs its tag with its own sub-request field.
            var request = new Protocol.Request { method = Protocol.RequestMethodType.AddAccount, addAccount = req };
            // ExecuteAsync returns at once; the continuation runs when the call finishes and
            // switches on the RPC status carried in r.Result.result.
            clientApi.ExecuteAsync(request.toByteArray()).ContinueWith((r) =>
            {
                switch (r.Result.result)
                {
                case RpcError.RPC_S_OK:
                    // On a decode failure the helper has already called back with
                    // INVALID_RESPONSE, so break avoids a second callback.
                    if (!TryDecodeReply(r.Result.response, Log, "Authenticator.addAccount", callback, out Protocol.AddAccountResponse response))
                    {
                        break;
                    }
                    BundleImpl opt = new BundleImpl();
                    // Each option name in the reply decides how its value is stored; only scopes
                    // is treated as an array here.
                    foreach (Protocol.Option op in response.options)
                    {
                        switch (op.name)
                        {
                        case "scopes":
                            // Reverses the join: "openid email" splits back to two scopes. An
                            // empty scope list was sent as "" and comes back as one empty string.
                            opt.putStringArray(op.name, op.sValue.Split(' '));
                            break;
                        default:
                            opt.putString(op.name, op.sValue);
                            break;
                        }
                    }
                    Log.Debug("Authenticator.addAccount returned, result={0}", response.result);
                    // The service's integer result is cast straight to ResponseCode; a number with
                    // no named member is passed on unchanged.
                    callback.callback((ResponseCode)response.result, opt);
                    break;
                // Both an unreachable server and a failed call mean the service could not answer,
                // so the caller gets SERVICE_UNAVAILABLE with an empty bundle; any other RPC
                // status becomes INVALID_RESPONSE.
                case RpcError.RPC_S_SERVER_UNAVAILABLE:
                case RpcError.RPC_S_CALL_FAILED:
                    Log.Warn("Authenticator.addAccount failed, service unavailable, code={0}", r.Result.result);
                    callback.callback(ResponseCode.SERVICE_UNAVAILABLE, new BundleImpl());
                    break;
                default:
                    Log.Error("Authenticator.addAccount failed, unexpected error, code={0}", r.Result.result);
                    callback.callback(ResponseCode.INVALID_RESPONSE, new BundleImpl());
                    break;
                }
            });
        }
        /// <summary>
        /// Sends a ChooseAccount request. selectedAccount, allowableAccounts, allowableAccountTypes
        /// and bundle are all dereferenced while the request is built, so a null among them throws
        /// before anything is sent.
        /// </summary>
        public void chooseAccount(Account selectedAccount, Account[] allowableAccounts, string[] allowableAccountTypes, string description, Bundle bundle, AccountManagerCallback callback)
        {
            Log.Debug("Authenticator.chooseAccount selectedAccount={0}, allowableAccount={1}, allowableAccountTypes={2}, description={3}", selectedAccount, allowableAccounts, allowableAccountTypes, description);
            var req = new Protocol.ChooseAccountRequest()
            {
                selectedAccount = new Protocol.Account { name = selectedAccount.name, type = selectedAccount.type },
                description = description
            };
            // Each caller-side Account is copied field by field into its protocol counterpart,
            // keeping the order of allowableAccounts.
            req.allowableAccounts.AddRange(allowableAccounts.Select((elm) =>
            {
                return new Protocol.Account { name = elm.name, type = elm.type };
            }));
            req.allowableAccountTypes.AddRange(allowableAccountTypes);
            // Options use the same encoding as addAccount: scopes joined by spaces, every other
            // key as a string.
            foreach (String key in bundle.getKeys())
            {
                switch (key)
                {
                case "scopes":
                    req.options.Add(new Protocol.Option
                    {
                        name = key,
                        sValue = String.Join(" ", bundle.getStringArray(key)),
                        type = Protocol.OptionType.String
                    });
                    break;
                default:
                    req.options.Add(new Protocol.Option
                    {
                        name = key,
                        sValue = bundle.getString(key),
                        type = Protocol.OptionType.String
                    });
                    break;
                }
            }
            var request = new Protocol.Request { method = Protocol.RequestMethodType.ChooseAccount, chooseAccount = req };
            // Same continuation shape as addAccount: decode, rebuild scopes from their
            // space-joined form, call back once.
            clientApi.ExecuteAsync(request.toByteArray()).ContinueWith((r) =>
            {
                switch (r.Result.result)
                {
                case RpcError.RPC_S_OK:
                    if (!TryDecodeReply(r.Result.response, Log, "Authenticator.chooseAccount", callback, out Protocol.ChooseAccountResponse response))
                    {
                        break;
                    }
                    BundleImpl opt = new BundleImpl();
                    foreach (Protocol.Option op in response.options)
                    {
                        switch (op.name)
                        {
                        case "scopes":
                            opt.putStringArray(op.name, op.sValue.Split(' '));
                            break;
                        default:
                            opt.putString(op.name, op.sValue);
                            break;
                        }
                    }
                    Log.Debug("Authenticator.chooseAccount returned, result={0}", response.result);
                    callback.callback((ResponseCode)response.result, opt);
                    break;
                case RpcError.RPC_S_SERVER_UNAVAILABLE:
                case RpcError.RPC_S_CALL_FAILED:
                    Log.Warn("Authenticator.chooseAccount failed, service unavailable, code={0}", r.Result.result);
                    callback.callback(ResponseCode.SERVICE_UNAVAILABLE, new BundleImpl());
                    break;
                default:
                    Log.Error("Authenticator.chooseAccount failed, unexpected error, code={0}", r.Result.result);
                    callback.callback(ResponseCode.INVALID_RESPONSE, new BundleImpl());
                    break;
                }
            });
        }

        /// <summary>
        /// Removal sends only the account's name and type; no bundle options go with the request.
        /// </summary>
        public void removeAccount(Account account, AccountManagerCallback callback)
        {
            Log.Debug("Authenticator.removeAccount account={0}", account);
            var req = new Protocol.RemoveAccountRequest
            {
                account = new Protocol.Account { name = account.name, type = account.type }
            };
            var request = new Protocol.Request { method = Protocol.RequestMethodType.RemoveAccount, removeAccount = req };
            clientApi.ExecuteAsync(request.toByteArray()).ContinueWith((r) =>
            {
                switch (r.Result.result)
                {
                case RpcError.RPC_S_OK:
                    if (!TryDecodeReply(r.Result.response, Log, "Authenticator.removeAccount", callback, out Protocol.RemoveAccountResponse response))
                    {
                        break;
                    }
                    BundleImpl opt = new BundleImpl();
                    // Unlike the other replies, every option here is stored as a plain string,
                    // including one named scopes.
                    foreach (Protocol.Option op in response.options)
                    {
                        opt.putString(op.name, op.sValue);
                    }
                    Log.Debug("Authenticator.removeAccount returned, result={0}", response.result);
                    callback.callback((ResponseCode)response.result, opt);
                    break;
                case RpcError.RPC_S_SERVER_UNAVAILABLE:
                case RpcError.RPC_S_CALL_FAILED:
                    Log.Warn("Authenticator.removeAccount failed, service unavailable, code={0}", r.Result.result);
                    callback.callback(ResponseCode.SERVICE_UNAVAILABLE, new BundleImpl());
                    break;
                default:
                    Log.Error("Authenticator.removeAccount failed, unexpected error, code={0}", r.Result.result);
                    callback.callback(ResponseCode.INVALID_RESPONSE, new BundleImpl());
                    break;
                }
            });
        }
        /// <summary>
        /// Sends a GetAuthToken request carrying the account's type and name plus the bundle
        /// entries as options.
        /// </summary>
        public void getAuthToken(Account account, string authTokenType, Bundle bundle, AccountManagerCallback callback)
        {
            Log.Debug("Authenticator.getAuthToken getAuthToken={0}, authTokenType={1}", account, authTokenType);
            var req = new Protocol.GetAuthTokenRequest
            {
                account = new Protocol.Account { type = account.type, name = account.name }
            };
            foreach (String key in bundle.getKeys())
            {
                switch (key)
                {
                case "scopes":
                    req.options.Add(new Protocol.Option
                    {
                        name = key,
                        sValue = String.Join(" ", bundle.getStringArray(key)),
                        type = Protocol.OptionType.String
                    });
                    break;
                // reAuth and remainingTime go as integer options: read with getLong and cast to
                // Int32, so only values within the Int32 range arrive unchanged; 300 is sent as
                // nValue 300.
                case "reAuth":
                case "remainingTime":
                    req.options.Add(new Protocol.Option
                    {
                        name = key,
                        nValue = (Int32)bundle.getLong(key),
                        type = Protocol.OptionType.Integer
                    });
                    break;
                default:
                    req.options.Add(new Protocol.Option
                    {
                        name = key,
                        sValue = bundle.getString(key),
                        type = Protocol.OptionType.String
                    });
                    break;
                }
            }
            var request = new Protocol.Request { method = Protocol.RequestMethodType.GetAuthToken, getAuthToken = req };
            clientApi.ExecuteAsync(request.toByteArray()).ContinueWith((r) =>
            {
                switch (r.Result.result)
                {
                case RpcError.RPC_S_OK:
                    if (!TryDecodeReply(r.Result.response, Log, "Authenticator.getAuthToken", callback, out Protocol.GetAuthTokenResponse response))
                    {
                        break;
                    }
                    BundleImpl opt = new BundleImpl();
                    // Three cases: scopes rebuilt as an array, expiresIn as a long, anything else
                    // as a string.
                    foreach (Protocol.Option op in response.options)
                    {
                        switch (op.name)
                        {
                        case "scopes":
                            opt.putStringArray(op.name, op.sValue.Split(' '));
                            break;
                        // expiresIn comes back as an integer in nValue and is widened into a long,
                        // matching how reAuth and remainingTime are sent.
                        case "expiresIn":
                            opt.putLong(op.name, op.nValue);
                            break;
                        default:
                            opt.putString(op.name, op.sValue);
                            break;
                        }
                    }
                    Log.Debug("Authenticator.getAuthToken returned, result={0}", response.result);
                    callback.callback((ResponseCode)response.result, opt);
                    break;
                case RpcError.RPC_S_SERVER_UNAVAILABLE:
                case RpcError.RPC_S_CALL_FAILED:
                    Log.Warn("Authenticator.getAuthToken failed, service unavailable, code={0}", r.Result.result);
                    callback.callback(ResponseCode.SERVICE_UNAVAILABLE, new BundleImpl());
                    break;
                default:
                    Log.Error("Authenticator.getAuthToken failed, unexpected error, code={0}", r.Result.result);
                    callback.callback(ResponseCode.INVALID_RESPONSE, new BundleImpl());
                    break;
                }
            });
        }

        /// <summary>
        /// Blocks on a synchronous Execute and returns the service's integer result; unlike the
        /// account operations it reports failure by throwing rather than through a callback.
        /// </summary>
        public int ping()
        {
            Log.Debug("Authenticator.ping");
            // Ping sends an empty PingRequest, so the request carries nothing beyond its method
            // tag.
            var request = new Protocol.Request { method = Protocol.RequestMethodType.Ping, ping = new Protocol.PingRequest() };
            Protocol.PingResponse response = null;
            try
            {
                var responsebytea = clientApi.Execute(request.toByteArray());
                response = Serializer.Deserialize<Protocol.PingResponse>(new MemoryStream(responsebytea));
            }
            catch (RpcException e)
            {
                // Unavailable-service statuses are logged as warnings and others as errors; either
                // way the error code is handed to ExceptionUtil.Assert and the exception is then
                // rethrown with a bare throw, which keeps its original stack trace.
                switch (e.RpcError)
                {
                case RpcError.RPC_S_SERVER_UNAVAILABLE:
                case RpcError.RPC_S_CALL_FAILED:
                    Log.Warn("Authenticator.ping failed, service unavailable, code={0}", e.RpcError);
                    break;
                default:
                    Log.Error("Authenticator.ping failed, unexpected error: {0}", e);
                    break;
                }
                ExceptionUtil.Assert(e.RpcError);
                throw;
            }
            // Reached only when Execute and decoding both completed; an RpcException never gets
            // here because the catch rethrows.
            Log.Debug("Authenticator.ping returned, result={0}", response.result);
            return response.result;
        }

        /// <summary>
        /// Same synchronous pattern as ping; the decoded reply is only used for logging and nothing
        /// is returned to the caller.
        /// </summary>
        public void cancel()
        {
            Log.Debug("Authenticator.cancel");
            var request = new Protocol.Request { method = Protocol.RequestMethodType.Cancel, cancel = new Protocol.CancelRequest() };
            Protocol.CancelResponse response = null;
            try
            {
                var responsebytea = clientApi.Execute(request.toByteArray());
                response = Serializer.Deserialize<Protocol.CancelResponse>(new MemoryStream(responsebytea));
            }
            catch (RpcException e)
            {
                switch (e.RpcError)
                {
                case RpcError.RPC_S_SERVER_UNAVAILABLE:
                case RpcError.RPC_S_CALL_FAILED:
                    Log.Warn("Authenticator.cancel failed, service unavailable, code={0}", e.RpcError);
                    break;
                default:
                    Log.Error("Authenticator.cancel failed, unexpected error: {0}", e);
                    break;
                }
                ExceptionUtil.Assert(e.RpcError);
                throw;
            }
            Log.Debug("Authenticator.cancel returned, result={0}", response.result);
        }
    }

    /// <summary>
    /// Binds the base client to an endpoint chosen by the caller, using the same interface GUID and
    /// local RPC protocol as the account manager's client, and authenticates as the calling
    /// process.
    /// </summary>
    internal class AuthenticatorClientImpl : AuthenticatorClientBase
    {
        private Braribex.Identity.RpcTransport.RpcClientApi _clientApi = null;

        public AuthenticatorClientImpl(string endpoint)
        {
            // Sets the same process-wide verbose flag as the account manager constructor.
            Braribex.Identity.RpcLibrary.Log.VerboseEnabled = true;
            Guid GUID = new Guid("{78323803-786f-4f7b-908d-b2e89c41d45f}");
            _clientApi = new RpcClientApi(GUID, RpcProtseq.ncalrpc, null, endpoint);
            _clientApi.AuthenticateAs(RpcClientApi.Self);
        }

        protected override RpcClientApi clientApi { get { return this._clientApi; } }
    }
}
