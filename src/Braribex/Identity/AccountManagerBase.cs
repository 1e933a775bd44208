/*
 * Forwards account operations to a separate account service over an RPC channel and turns its
 * replies into callbacks, exceptions or return values. Each public operation builds a protobuf
 * Request, serializes it, and sends it either through execute, which blocks, or executeAsync,
 * which continues on a task. The asynchronous operations copy the reply's options into a bundle,
 * then either pass the result to the caller's callback or, when the service answers
 * INTERACTION_REQUIRED, repeat the call on an authenticator that the subclass picks from that
 * bundle. Both send paths retry once after tryRecoverService when the service reports it is
 * unavailable. Account-change events come through a subscription request that is sent again after
 * every reply, or after a 10-second timer when a reply fails, for as long as listeners remain.
 */
using Braribex.Identity.Common;
using Braribex.Identity.Common.Log;
using Braribex.Identity.Common.Util;
using Braribex.Identity.Exceptions;
using Braribex.Identity.Protocol;
using Braribex.Identity.RpcLibrary;
using Braribex.Identity.RpcTransport;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Braribex.Identity
{
    /// <summary>
    /// Subclasses supply the RPC client, the authenticator factory, and the service-status and
    /// start hooks that tryRecoverService relies on to bring the account service back.
    /// </summary>
    abstract class AccountManagerBase : AccountManager
    {
        private static readonly Logger Log = Logger.GetInstance(typeof (AccountManagerBase));

        /// <summary>
        /// Holds the ids of authenticator processes started by launchAuthenticator. cancel pops and
        /// kills each one, so a single cancel ends every authenticator launched since the previous
        /// cancel.
        /// </summary>
        private readonly Stack<int> subProcessIdStack = new Stack<int>();

        /// <summary>
        /// eventSubscribed is true while a subscription request is outstanding. It is set in
        /// subscribeEvent and cleared in onEvent, both under this guard, so only one subscribe
        /// request is in flight at a time.
        /// </summary>
        private readonly object eventSubscribedGuard = new object();
        private bool eventSubscribed = false;
        /// <summary>
        /// One-shot retry timer for the event subscription. onEvent arms it after a failed reply,
        /// and onEventWatchTimer detaches its handler when it fires.
        /// </summary>
        private readonly System.Timers.Timer eventWatchTimer = new System.Timers.Timer();

        protected abstract RpcClientApi clientApi { get; }

        /// <summary>
        /// Receives a bundle built from the service's response options and returns the
        /// authenticator that handles interactive follow-ups and cancel.
        /// </summary>
        protected abstract AuthenticatorClient getAuthenticator(Bundle bundle);
        /// <summary>
        /// This value and the status, wait and start members below are read only by
        /// tryRecoverService. When doesForceStartService is false, a stopped or stopping service is
        /// left alone and the call is not retried.
        /// </summary>
        protected abstract bool doesForceStartService { get; }
        protected abstract ServiceControllerStatus serviceStatus { get; }
        protected abstract void waitForServiceStatus(ServiceControllerStatus status, TimeSpan timeout);
        protected abstract void startService();

        /// <summary>
        /// Backing delegate for onAccountEvent. A null value means no listeners, which is the
        /// signal subscribeEvent and onEvent use to decide whether to keep the subscription alive.
        /// </summary>
        private event eventDelegate _onAccountEvent;

        public event eventDelegate onAccountEvent
        {
            add
            {
                Log.Debug("Subscribe AccountManager account-change-event, {0}", value);
                // Only the first listener starts the RPC subscription. Later listeners just join
                // the delegate list, because a request is already outstanding or a retry is
                // already scheduled.
                if (_onAccountEvent == null)
                {
                    _onAccountEvent += value;
                    subscribeEvent();
                }
                else
                {
                    _onAccountEvent += value;
                }
            }
            remove
            {
                Log.Debug("Unsubscribe AccountManager account change event, {0}", value);
                // Removing the last listener does not withdraw the pending request. The next reply
                // reaches onEvent with a null delegate, and the subscription is simply not sent
                // again.
                _onAccountEvent -= value;
            }
        }

        private void onEventWatchTimer(object sender, System.Timers.ElapsedEventArgs e)
        {
            Log.Info("Resubscribe waiting timeout.");
            // The handler removes itself so repeated failures do not stack handlers on the shared
            // timer; each failure in onEvent attaches exactly one. A new delegate instance matches
            // the attached one because delegate equality compares target and method.
            eventWatchTimer.Elapsed -= new System.Timers.ElapsedEventHandler(onEventWatchTimer);
            if (_onAccountEvent != null)
            {
                subscribeEvent();
            }
        }

        private void subscribeEvent()
        {
            // This unlocked check is a shortcut. The check is repeated under the lock, so
            // concurrent callers (the event add accessor, onEvent and the timer) send at most one
            // request.
            if (eventSubscribed)
                return;

            lock (eventSubscribedGuard)
            {
                if (eventSubscribed)
                    return;

                Log.Info("Subscribe account change event.");
                SubscribeEventRequest req = new SubscribeEventRequest();
                req.category = EventCategories.AccountEvent;
                Request r = new Request();
                r.method = RequestMethodType.SubscribeEvent;
                r.subscribeEvent = req;

                // The request goes straight to clientApi instead of executeAsync, so no service
                // recovery is attempted here. A failed reply is retried by the timer in onEvent
                // instead. Each reply is treated as one event notification.
                clientApi
                    .ExecuteAsync(r.toByteArray())
                    .ContinueWith(onEvent);

                // Set only after the request has been handed off. onEvent clears it when the reply
                // arrives.
                eventSubscribed = true;
            }
        }

        /// <summary>
        /// Runs on the continuation of each subscription request. A successful reply sends the next
        /// subscription request first and then decodes and dispatches the event; any other result
        /// schedules a retry. Nothing happens when no listeners remain.
        /// </summary>
        private void onEvent(Task<RpcClientApi.ExecuteAsyncResponse> r)
        {
            Log.Debug(
                "Received subscription response {0}",
                r.Result.result
            );

            // The flag must be cleared before subscribeEvent is called below, or that call would
            // return early and the subscription would end.
            lock (eventSubscribedGuard)
            {
                eventSubscribed = false;
            }

            if (_onAccountEvent != null)
            {
                switch (r.Result.result)
                {
                    case RpcError.RPC_S_OK:
                        // The next subscription request is sent before listeners run, so a request
                        // is already outstanding while this event is handled.
                        subscribeEvent();
                        SubscribeEventResponse s =
                            ProtoBuf.Serializer.Deserialize<SubscribeEventResponse>(
                                new MemoryStream(r.Result.response));

                        // Replies of any other category are dropped, but the subscription has
                        // already been sent again.
                        if (s.category != EventCategories.AccountEvent)
                            break;

                        BundleImpl bundle = new BundleImpl();
                        foreach (Option option in s.options)
                        {
                            switch (option.name)
                            {
                                // Scopes travel as one space-separated string and are split back
                                // into an array. For example, "openid profile" becomes ["openid",
                                // "profile"]. A doubled space yields an empty entry.
                                case "scopes":
                                    bundle.putStringArray(
                                        option.name,
                                        option.sValue.Split(new char[] { ' ' })
                                    );
                                    break;
                                default:
                                    bundle.putString(option.name, option.sValue);
                                    break;
                            }
                        }
                        
                        Log.Info("AccountManager received account event category={0} eventId={1}"
                            , s.category, s.eventId);

                        // Only event id 1 is dispatched, as ACCOUNT_CHANGED. Listeners run
                        // synchronously on the continuation's thread, one after another.
                        if (1 == s.eventId)
                        {
                            _onAccountEvent(EventType.ACCOUNT_CHANGED, bundle);
                        }
                        else
                        {
                            Log.Error("AccountManager.onEvent, received unknown event={0}",
                                s.eventId);
                        }
                        

                        break;

                    // Every non-OK code, including codes not listed here, takes this path.
                    // AutoReset false makes the timer fire once, 10000 ms later.
                    case RpcError.RPC_S_SERVER_UNAVAILABLE:
                    case RpcError.RPC_S_CALL_FAILED:
                    default:
                        eventWatchTimer.AutoReset = false;
                        eventWatchTimer.Interval = 10000d;
                        eventWatchTimer.Elapsed += onEventWatchTimer;
                        eventWatchTimer.Start();
                        Log.Info("Service unavailable, setup timer (10s) to resubscribe");
                        break;
                }
            }
        }

        /// <summary>
        /// Blocking lookup. execute may make one recovery retry. An RPC failure is logged, passed
        /// to ExceptionUtil.Assert, and then rethrown. The reply's result code goes through the
        /// same Assert before the protocol accounts are mapped to Account objects.
        /// </summary>
        public Account[] getAccountsByType(string accountType)
        {
            Log.Debug("AccountManager.getAccountsByType accountType={0}", accountType);

            GetAccountsByTypeRequest get_accounts_req = new GetAccountsByTypeRequest();
            get_accounts_req.accountType = accountType;
            Request req = new Request();
            req.method = RequestMethodType.GetAccountsByType;
            req.getAccountsByType = get_accounts_req;

            byte[] buffer = null;
            try
            {
                buffer = execute(req.toByteArray());
            }
            catch (RpcException e)
            {
                switch (e.RpcError)
                {
                    case RpcError.RPC_S_SERVER_UNAVAILABLE:
                    case RpcError.RPC_S_CALL_FAILED:
                        Log.Warn("AccountManager.getAccountsByType failed, service unavailable, code={0}", e.RpcError);
                        break;
                    default:
                        Log.Error("AccountManager.getAccountsByType failed, unexpected error: {0}", e);
                        break;
                }

                // Assert receives the RPC code first. If it returns without throwing, the bare
                // throw rethrows the original RpcException with its stack trace intact.
                ExceptionUtil.Assert(e.RpcError);
                throw;
            }

            GetAccountsByTypeResponse response = ProtoBuf.Serializer.Deserialize<GetAccountsByTypeResponse>(new MemoryStream(buffer));
            Log.Debug("AccountManager.getAccountsByType returned, result={0}", response.result);

            ExceptionUtil.Assert(response.result);

            // Copies four fields from each protocol account. An empty account list gives an empty
            // array.
            return response.accounts.Select(elm => new Account()
            {
                type = elm.type,
                name = elm.name,
                displayName = elm.displayName,
                profilePictureUrl = elm.profilePictureUrl
            }).ToArray();
        }

        /// <summary>
        /// JSON form of getAccountsByType, returned through the ref parameter. Exceptions from the
        /// lookup are not caught here and reach the caller; serialization uses an empty string as
        /// the default passed to JsonHelper.SerializeOrDefault.
        /// </summary>
        public void getAccountsByType2(string accountType, ref string result)
        {
            result = JsonHelper.SerializeOrDefault(getAccountsByType(accountType), "", false);
        }

        /// <summary>
        /// Returns as soon as the request is sent. The callback runs later on a task continuation,
        /// either directly or through the authenticator when interaction is required.
        /// </summary>
        public void addAccount(
            string accountType,
            string authTokenType,
            Bundle bundle,
            AccountManagerCallback callback)
        {
            Log.Debug("AccountManager.addAccount accountType={0}, authTokenType={1}", accountType, authTokenType);

            AddAccountRequest add_account_req = new AddAccountRequest();
            add_account_req.accountType = accountType;
            add_account_req.authTokenType = authTokenType;

            // The presence of a "backport" key, whatever its value, makes an INTERACTION_REQUIRED
            // reply go straight to the callback instead of being delegated to an authenticator.
            bool isBackport = false;
            // Every bundle key becomes a string option. "scopes" is read as an array and joined
            // with spaces, so ["a", "b"] is sent as "a b"; every other key is read with getString.
            foreach (string key in bundle.getKeys())
            {
                switch (key)
                {
                    case "scopes":
                        add_account_req.options.Add(new Option()
                        {
                            name = key,
                            sValue = string.Join(" ", bundle.getStringArray(key)),
                            type = OptionType.String
                        });
                        break;
                    case "backport":
                        isBackport = true;
                        add_account_req.options.Add(new Option()
                        {
                            name = key,
                            sValue = bundle.getString(key),
                            type = OptionType.String
                        });
                        break;
                    default:
                        add_account_req.options.Add(new Option()
                        {
                            name = key,
                            sValue = bundle.getString(key),
                            type = OptionType.String
                        });
                        break;
                }
            }

            Request req = new Request();
            req.method = RequestMethodType.AddAccount;
            req.addAccount = add_account_req;

            // executeAsync may send the request twice when the service was down and recovery
            // succeeded. The continuation sees only the final reply.
            executeAsync(req.toByteArray()).ContinueWith(
                (Task<RpcClientApi.ExecuteAsyncResponse> r) =>
                {
                    switch (r.Result.result)
                    {
                        case RpcError.RPC_S_OK:
                            // TryDecodeReply receives the raw reply, the log context and the
                            // callback. When it returns false this branch ends, and the callback
                            // is not called from this lambda.
                            if (!AuthenticatorClientBase.TryDecodeReply(r.Result.response, Log, "AccountManager.addAccount", callback, out AddAccountResponse response))
                            {
                                break;
                            }

                            Log.Debug("AccountManager.addAccount returned, result={0}", response.result);
                            BundleImpl responseBundle = new BundleImpl();
                            foreach (Option option in response.options)
                            {
                                switch (option.name)
                                {
                                    case "scopes":
                                        responseBundle.putStringArray(
                                            option.name,
                                            option.sValue.Split(new char[] { ' ' })
                                        );
                                        break;
                                    default:
                                        responseBundle.putString(option.name, option.sValue);
                                        break;
                                }
                            }

                            // The authenticator is chosen from the response bundle but is given
                            // the caller's original arguments and bundle, and it takes over the
                            // callback.
                            if (ResponseCode.INTERACTION_REQUIRED == (ResponseCode)response.result && !isBackport)
                            {
                                getAuthenticator(responseBundle).addAccount(accountType, authTokenType, bundle, callback);
                            }
                            else
                            {
                                callback.callback((ResponseCode)response.result, responseBundle);
                            }
                            
                            break;
                        // Transport failures become SERVICE_UNAVAILABLE, and any other RPC code
                        // becomes INVALID_RESPONSE, both with an empty bundle. The callback is
                        // therefore reached on every path except a failed decode.
                        case RpcError.RPC_S_SERVER_UNAVAILABLE:
                        case RpcError.RPC_S_CALL_FAILED:
                            Log.Warn("AccountManager.addAccount failed, service unavailable, code={0}", r.Result.result);
                            callback.callback(ResponseCode.SERVICE_UNAVAILABLE, new BundleImpl());
                            break;
                        default:
                            Log.Error("AccountManager.addAccount failed, unexpected error, code={0}", r.Result.result);
                            callback.callback(ResponseCode.INVALID_RESPONSE, new BundleImpl());
                            break;
                    }
                });
        }

        /// <summary>
        /// Works like addAccount but has no backport exception, so INTERACTION_REQUIRED is always
        /// delegated. selectedAccount, both arrays and the bundle are dereferenced, so none of them
        /// may be null.
        /// </summary>
        public void chooseAccount(
            Account selectedAccount,
            Account[] allowableAccounts,
            string[] allowableAccountTypes,
            string description,
            Bundle bundle,
            AccountManagerCallback callback)
        {
            Log.Debug(
                "AccountManager.chooseAccount selectedAccount={0}, allowableAccount={1}, allowableAccountTypes={2}, description={3}",
                selectedAccount, allowableAccounts, allowableAccountTypes, description);

            ChooseAccountRequest choose_account_req = new ChooseAccountRequest();
            choose_account_req.selectedAccount = new Protocol.Account
            {
                name = selectedAccount.name,
                type = selectedAccount.type
            };
            choose_account_req.allowableAccounts.AddRange(allowableAccounts.Select(
                    elm => new Protocol.Account() { name = elm.name, type = elm.type }));
            choose_account_req.description = description;
            choose_account_req.allowableAccountTypes.AddRange(allowableAccountTypes);
            // Only "scopes" gets special treatment, being joined with spaces; every other key is
            // sent through getString.
            foreach (string key in bundle.getKeys())
            {
                if (key == "scopes")
                {
                    choose_account_req.options.Add(new Option()
                    {
                        name = key,
                        sValue = string.Join(" ", bundle.getStringArray(key)),
                        type = OptionType.String
                    });
                }
                else
                {
                    choose_account_req.options.Add(new Option()
                    {
                        name = key,
                        sValue = bundle.getString(key),
                        type = OptionType.String
                    });
                }
            }

            Request req = new Request();
            req.method = RequestMethodType.ChooseAccount;
            req.chooseAccount = choose_account_req;

            executeAsync(req.toByteArray()).ContinueWith(
                (Task<RpcClientApi.ExecuteAsyncResponse> r) =>
                {
                    switch (r.Result.result)
                    {
                        case RpcError.RPC_S_OK:
                            if (!AuthenticatorClientBase.TryDecodeReply(r.Result.response, Log, "AccountManager.chooseAccount", callback, out ChooseAccountResponse response))
                            {
                                break;
                            }

                            Log.Debug("AccountManager.addAccount returned, result={0}", response.result);
                            BundleImpl responseBundle = new BundleImpl();
                            foreach (Option option in response.options)
                            {
                                switch (option.name)
                                {
                                    case "scopes":
                                        responseBundle.putStringArray(
                                            option.name,
                                            option.sValue.Split(new char[] { ' ' })
                                        );
                                        break;
                                    default:
                                        responseBundle.putString(option.name, option.sValue);
                                        break;
                                }
                            }

                            if (ResponseCode.INTERACTION_REQUIRED == (ResponseCode)response.result)
                            {
                                getAuthenticator(responseBundle).chooseAccount(
                                        selectedAccount, allowableAccounts, allowableAccountTypes, description, bundle, callback);
                            }
                            else
                            {
                                callback.callback((ResponseCode)response.result, responseBundle);
                            }

                            break;
                        case RpcError.RPC_S_SERVER_UNAVAILABLE:
                        case RpcError.RPC_S_CALL_FAILED:
                            Log.Warn("AccountManager.chooseAccount failed, service unavailable, code={0}", r.Result.result);
                            callback.callback(ResponseCode.SERVICE_UNAVAILABLE, new BundleImpl());
                            break;
                        default:
                            Log.Error("AccountManager.chooseAccount failed, unexpected error, code={0}", r.Result.result);
                            callback.callback(ResponseCode.INVALID_RESPONSE, new BundleImpl());
                            break;
                    }
                });
        }

        /// <summary>
        /// Sends the account name and type with no options. Every response option is read back as a
        /// plain string, so a "scopes" option is not split here.
        /// </summary>
        public void removeAccount(
            Account account,
            AccountManagerCallback callback)
        {
            Log.Debug("AccountManager.removeAccount account={0}", account);

            RemoveAccountRequest remove_account_req = new RemoveAccountRequest();
            remove_account_req.account = new Protocol.Account()
            {
                name = account.name,
                type = account.type
            };

            Request req = new Request();
            req.method = RequestMethodType.RemoveAccount;
            req.removeAccount = remove_account_req;

            executeAsync(req.toByteArray()).ContinueWith(
                (Task<RpcClientApi.ExecuteAsyncResponse> r) =>
                {
                    switch (r.Result.result)
                    {
                        case RpcError.RPC_S_OK:
                            if (!AuthenticatorClientBase.TryDecodeReply(r.Result.response, Log, "AccountManager.removeAccount", callback, out RemoveAccountResponse response))
                            {
                                break;
                            }

                            Log.Debug("AccountManager.removeAccount returned, result={0}", response.result);
                            BundleImpl responseBundle = new BundleImpl();
                            foreach (Option option in response.options)
                            {
                                responseBundle.putString(option.name, option.sValue);
                            }

                            if (ResponseCode.INTERACTION_REQUIRED == (ResponseCode)response.result)
                            {
                                getAuthenticator(responseBundle).removeAccount(account, callback);
                            }
                            else
                            {
                                callback.callback((ResponseCode)response.result, responseBundle);
                            }
                            
                            break;
                        case RpcError.RPC_S_SERVER_UNAVAILABLE:
                        case RpcError.RPC_S_CALL_FAILED:
                            Log.Warn("AccountManager.removeAccount failed, service unavailable, code={0}", r.Result.result);
                            callback.callback(ResponseCode.SERVICE_UNAVAILABLE, new BundleImpl());
                            break;
                        default:
                            Log.Error("AccountManager.removeAccount failed, unexpected error, code={0}", r.Result.result);
                            callback.callback(ResponseCode.INVALID_RESPONSE, new BundleImpl());
                            break;
                    }
                });
        }

        /// <summary>
        /// Asynchronous token request with the same dispatch as addAccount. Its options carry
        /// integers as well as strings, and replies are decoded by each option's declared type.
        /// </summary>
        public void getAuthToken(Account account,
            string authTokenType,
            Bundle bundle,
            AccountManagerCallback callback)
        {
            Log.Debug("AccountManager.getAuthToken account={0}, authTokenType={1}", account, authTokenType);

            GetAuthTokenRequest get_auth_token_req = new GetAuthTokenRequest();
            get_auth_token_req.account = new Protocol.Account()
            {
                type = account.type,
                name = account.name
            };
            
            foreach (string key in bundle.getKeys())
            {
                switch (key)
                {
                    case "scopes":
                        get_auth_token_req.options.Add(new Option()
                        {
                            name = key,
                            sValue = string.Join(" ", bundle.getStringArray(key)),
                            type = OptionType.String
                        });
                        break;
                    // These keys are sent as Integer options. The cast truncates the long, so in
                    // the default unchecked context 3000000000 is sent as -1294967296.
                    case "reAuth":
                    case "remainingTime":
                        get_auth_token_req.options.Add(new Option()
                        {
                            name = key,
                            nValue = (int)bundle.getLong(key),
                            type = OptionType.Integer
                        });
                        break;
                    default:
                        get_auth_token_req.options.Add(new Option()
                        {
                            name = key,
                            sValue = bundle.getString(key),
                            type = OptionType.String
                        });
                        break;
                }
            }

            Request req = new Request();
            req.method = RequestMethodType.GetAuthToken;
            req.getAuthToken = get_auth_token_req;

            executeAsync(req.toByteArray()).ContinueWith(
                (Task<RpcClientApi.ExecuteAsyncResponse> r) =>
                {
                    switch (r.Result.result)
                    {
                        case RpcError.RPC_S_OK:
                            if (!AuthenticatorClientBase.TryDecodeReply(r.Result.response, Log, "AccountManager.getAuthToken", callback, out GetAuthTokenResponse response))
                            {
                                break;
                            }

                            Log.Debug("AccountManager.getAuthToken returned, result={0}", response.result);
                            BundleImpl responseBundle = new BundleImpl();
                            foreach (Option option in response.options)
                            {
                                switch (option.name)
                                {
                                    case "scopes":
                                        responseBundle.putStringArray(
                                            option.name,
                                            option.sValue.Split(new char[] { ' ' })
                                        );

                                        break;
                                    default:
                                    // Non-scope options are stored by declared type. Integer
                                    // becomes a long, Boolean becomes a long 1 or 0, StringList
                                    // becomes an array, and an unknown type falls back to the
                                    // string value.
                                    switch (option.type)
                                    {
                                        case OptionType.Integer:
                                            responseBundle.putLong(option.name, option.nValue);
                                            break;
                                        case OptionType.String:
                                            responseBundle.putString(option.name, option.sValue);
                                            break;
                                        case OptionType.Boolean:
                                            responseBundle.putLong(option.name, option.bValue ? 1 : 0);
                                            break;
                                        case OptionType.StringList:
                                            responseBundle.putStringArray(option.name, option.sValues.ToArray());
                                            break;
                                        default:
                                            responseBundle.putString(option.name, option.sValue);
                                            break;
                                    }
                                    break;
                                }
                            }

                            if (ResponseCode.INTERACTION_REQUIRED == (ResponseCode)response.result)
                            {
                                getAuthenticator(responseBundle).getAuthToken(account, authTokenType, bundle, callback);
                            }
                            else
                            {
                                callback.callback((ResponseCode)response.result, responseBundle);
                            }
                            break;
                        case RpcError.RPC_S_SERVER_UNAVAILABLE:
                        case RpcError.RPC_S_CALL_FAILED:
                            Log.Warn("AccountManager.getAuthToken failed, service unavailable, code={0}", r.Result.result);
                            callback.callback(ResponseCode.SERVICE_UNAVAILABLE, new BundleImpl());
                            break;
                        default:
                            Log.Error("AccountManager.getAuthToken failed, unexpected error, code={0}", r.Result.result);
                            callback.callback(ResponseCode.INVALID_RESPONSE, new BundleImpl());
                            break;
                    }
                });
        }

        /// <summary>
        /// Blocking call with the same error path as getAccountsByType. Only the account name and
        /// type are logged, never the token. The method returns nothing, so a failure surfaces only
        /// as an exception.
        /// </summary>
        public void invalidateAuthToken(Account account, string authToken)
        {
            Log.Info("AccountManager.invalidateAuthToken account={0}, type={1}", account.name, account.type);

            InvalidateAuthTokenRequest invalidate_auth_token_req = new InvalidateAuthTokenRequest();
            invalidate_auth_token_req.account = new Protocol.Account()
            {
                type = account.type,
                name = account.name
            };

            invalidate_auth_token_req.authToken = authToken;

            Request req = new Request();
            req.method = RequestMethodType.InvalidateAuthToken;
            req.invalidateAuthToken = invalidate_auth_token_req;

            byte[] buffer = null;
            try
            {
                buffer = execute(req.toByteArray());
            }
            catch (RpcException e)
            {
                switch (e.RpcError)
                {
                    case RpcError.RPC_S_SERVER_UNAVAILABLE:
                    case RpcError.RPC_S_CALL_FAILED:
                        Log.Warn("AccountManager.invalidateAuthToken failed, service unavailable, code={0}", e.RpcError);
                        break;
                    default:
                        Log.Error("AccountManager.invalidateAuthToken failed, unexpected error: {0}", e);
                        break;
                }

                ExceptionUtil.Assert(e.RpcError);
                throw;
            }

            InvalidateAuthTokenResponse response =
                ProtoBuf.Serializer.Deserialize<InvalidateAuthTokenResponse>(new MemoryStream(buffer));

            Log.Debug("AccountManager.invalidateAuthToken returned, result={0}", response.result);

            ExceptionUtil.Assert(response.result);
        }

        /// <summary>
        /// The service call is wrapped so that any exception, from the RPC or from decoding, is
        /// logged and swallowed, and the process cleanup below still runs.
        /// </summary>
        public void cancel(string accountType)
        {
            try
            {
                Log.Debug("AccountManager.cancel accountType={0}", accountType);

                CancelRequest cancel_req = new CancelRequest();
                cancel_req.accountType = accountType;

                Request req = new Request();
                req.method = RequestMethodType.Cancel;
                req.cancel = cancel_req;

                CancelResponse response = ProtoBuf.Serializer.Deserialize<CancelResponse>(
                    new MemoryStream(execute(req.toByteArray())));

                // An authenticator is cancelled only when the reply carries options, because those
                // options are what getAuthenticator selects on.
                if (response != null
                    && response.options.Count > 0)
                {
                    BundleImpl responseBundle = new BundleImpl();
                    foreach (Option option in response.options)
                    {
                        responseBundle.putString(option.name, option.sValue);
                    }
                    getAuthenticator(responseBundle).cancel();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

            // Kills each recorded authenticator together with its child processes and leaves the
            // stack empty.
            while (subProcessIdStack.Count > 0)
            {
                ProcessHelper.KillProcessAndChildren(subProcessIdStack.Pop());
            }
        }

        /// <summary>
        /// Blocking call that accepts only an "action" key; any other key throws
        /// BadRequestException before anything is sent. After the service accepts, it launches the
        /// authenticator executable at the "path" the reply names.
        /// </summary>
        public void manageAccount(Account account, Bundle bundle)
        {
            Log.Debug("AccountManager.manageAccount account={0}", account);

            ManageAccountRequest manage_account_req = new ManageAccountRequest();
            manage_account_req.account = new Protocol.Account()
            {
                type = account.type,
                name = account.name
            };

            foreach (string key in bundle.getKeys())
            {
                switch (key)
                {
                    case "action":
                        manage_account_req.options.Add(new Option()
                        {
                            name = key,
                            sValue = bundle.getString(key),
                            type = OptionType.String
                        });
                        break;

                    default:
                        Log.Debug("Unknown argument '{0}'", key);
                        throw new BadRequestException();
                }
            }

            Request req = new Request();
            req.method = RequestMethodType.ManageAccount;
            req.manageAccount = manage_account_req;

            byte[] buffer = null;
            try
            {
                buffer = execute(req.toByteArray());
            }
            catch (RpcException e)
            {
                switch (e.RpcError)
                {
                    case RpcError.RPC_S_SERVER_UNAVAILABLE:
                    case RpcError.RPC_S_CALL_FAILED:
                        Log.Warn("AccountManager.invalidateAuthToken failed, service unavailable, code={0}", e.RpcError);
                        break;
                    default:
                        Log.Error("AccountManager.invalidateAuthToken failed, unexpected error: {0}", e);
                        break;
                }

                ExceptionUtil.Assert(e.RpcError);
                throw;
            }

            // The options are copied before Assert checks the result, but they are used only after
            // Assert has accepted it.
            ManageAccountResponse response = ProtoBuf.Serializer.Deserialize<ManageAccountResponse>(new MemoryStream(buffer));
            Log.Debug("AccountManager.manageAccount returned, result={0}", response.result);

            BundleImpl responseBundle = new BundleImpl();
            foreach (Option option in response.options)
            {
                responseBundle.putString(option.name, option.sValue);
            }

            ExceptionUtil.Assert(response.result);

            // The action comes from the caller's bundle and the executable path from the service's
            // reply.
            launchAuthenticator(account, bundle.getString("action"),
                responseBundle.getString("path"));
        }

        /// <summary>
        /// Flushes the DNS resolver cache first, and only logs a failure to do so. It then starts
        /// the authenticator in console mode, with each argument quoted, and records the process id
        /// so cancel can kill it. A failed start becomes UnexpectedException.
        /// </summary>
        private void launchAuthenticator(Account account, string action, string path)
        {
            try
            {
                Common.Interop.Windows.DnsFlushResolverCache();
            }
            catch (Exception e)
            {
                Log.Error("Can not flush DNS cache: " + e.Message);
            }
            
            Process process = new Process();
            process.StartInfo.FileName = path;
            process.StartInfo.Arguments = "--mode console"
                + " --accountType " + quoteArgument(account.type) + " --account " + quoteArgument(account.name)
                + " --action " + quoteArgument(action);
            try
            {
                process.Start();
                subProcessIdStack.Push(process.Id);
            }
            catch (Exception e)
            {
                Log.Error("Authenticator launch failed, arguments={0}, {1}", process.StartInfo.Arguments, e);
                throw new UnexpectedException();
            }

            Log.Info("Authenticator launched success");
        }

        /// <summary>
        /// Quotes one argument by Windows command-line parsing rules. Backslashes are literal
        /// unless they come before a quote or the closing quote. For example, a\"b becomes "a\\\"b"
        /// (the one backslash before the quote becomes 2*1+1=3), and c:\dir\ becomes "c:\dir\\".
        /// Null is treated as empty and gives "".
        /// </summary>
        private static string quoteArgument(string value)
        {
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value ?? string.Empty)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Pending backslashes are written once before an ordinary character, or doubled
                // plus one escape before a quote, so the parser reads back the same text.
                quoted.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
                quoted.Append(ch);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote is not taken as escaped.
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        /// <summary>
        /// Retries once, and only when the error is SERVER_UNAVAILABLE and tryRecoverService
        /// reports success. Any other error, or a failed recovery, rethrows the original exception,
        /// and a failure on the second attempt propagates unchanged.
        /// </summary>
        private byte[] execute(byte[] message)
        {
            try
            {
                return clientApi.Execute(message);
            }
            catch (RpcException e)
            {
                bool recovered = false;
                if (e.RpcError == RpcError.RPC_S_SERVER_UNAVAILABLE)
                {
                    recovered = tryRecoverService();
                }

                if (!recovered)
                {
                    throw;
                }
            }

            return clientApi.Execute(message);
        }

        /// <summary>
        /// Unavailability arrives as a result code, not an exception, so it is checked inside the
        /// continuation. The TaskCompletionSource lets the caller await one task that covers up to
        /// two attempts, carrying over success, cancellation or fault. Recovery blocks the
        /// continuation thread for as long as the service waits take.
        /// </summary>
        private Task<RpcClientApi.ExecuteAsyncResponse> executeAsync(byte[] message)
        {
            var newTaskSource = new TaskCompletionSource<RpcClientApi.ExecuteAsyncResponse>();

            clientApi.ExecuteAsync(message).ContinueWith(
                (Task<RpcClientApi.ExecuteAsyncResponse> r) =>
                {
                    if (r.IsCompletedSuccessfully)
                    {
                        bool recovered = false;
                        if (RpcError.RPC_S_SERVER_UNAVAILABLE == r.Result.result)
                        {
                            recovered = tryRecoverService();
                        }

                        if (recovered)
                        {
                            clientApi.ExecuteAsync(message).ContinueWith(innerTask =>
                            {
                                if (innerTask.IsCompletedSuccessfully)
                                {
                                    newTaskSource.SetResult(innerTask.Result);
                                }
                                else if (innerTask.IsCanceled)
                                {
                                    newTaskSource.SetCanceled();
                                }
                                else
                                {
                                    // innerTask.Exception is already an AggregateException, so
                                    // consumers find it nested inside the returned task's own
                                    // AggregateException.
                                    newTaskSource.SetException(innerTask.Exception);
                                }
                            });
                        }
                        else
                        {
                            newTaskSource.SetResult(r.Result);
                        }
                    }
                    else if (r.IsCanceled)
                    {
                        newTaskSource.SetCanceled();
                    }
                    else
                    {
                        newTaskSource.SetException(r.Exception);
                    }
                });

            return newTaskSource.Task;
        }

        /// <summary>
        /// Returns true only when the wait, or the start followed by a wait, finished without
        /// throwing. A Running service, or any status not listed, returns false, so the caller does
        /// not retry. Exceptions from the hooks, such as a wait timing out, are logged and also
        /// give false.
        /// </summary>
        private bool tryRecoverService()
        {
            bool recovered = false;
            try
            {
                switch (serviceStatus)
                {
                    case ServiceControllerStatus.StartPending:
                        Log.Info("BRARIBEX Account service is starting");
                        waitForServiceStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
                        recovered = true;
                        break;
                    case ServiceControllerStatus.StopPending:
                        Log.Info("BRARIBEX Account service is stopping");
                        // A stopping service is allowed to reach Stopped before it is started
                        // again. This path can wait up to two one-minute timeouts in addition to
                        // the start itself.
                        if (doesForceStartService)
                        {
                            Log.Info("BRARIBEX Account service is going to start");
                            waitForServiceStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
                            startService();
                            waitForServiceStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
                            recovered = true;
                        }
                        break;
                    case ServiceControllerStatus.Stopped:
                        Log.Info("BRARIBEX Account service is stopped");
                        if (doesForceStartService)
                        {
                            Log.Info("BRARIBEX Account service is going to start");
                            startService();
                            waitForServiceStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
                            recovered = true;
                        }
                        break;
                    case ServiceControllerStatus.Running:
                        break;
                }
            }
            catch(Exception e)
            {
                Log.Error("cannot recover BRARIBEX Account Service, exception => {0}", e);
            }
            return recovered;
        }

        /// <summary>
        /// Opens the browser at the logout page with a redirect back to a localhost listener, then
        /// blocks in GetContext until the browser follows that redirect, and answers with a page
        /// that closes the window. Returns false if the launch fails or anything throws. GetContext
        /// has no timeout.
        /// </summary>
        public bool logoutOnBrowser()
        {
            HttpListener httpListener = null;
            
            try
            {
                var prefix = string.Format("http://{0}:{1}/", "localhost", GetRandomUnusedPort());
                // The redirect URL is embedded in the query string after escaping, with the port
                // taken from GetRandomUnusedPort.
                var encodedBaseUri = Uri.EscapeUriString(prefix);

                // Because the relative part starts with "/", it replaces any path in the base URI
                // and keeps only its scheme and host.
                var logoutUri = new Uri(new Uri(accountWebUri),
                                      "/logout?redirect_url=" + encodedBaseUri);

                httpListener = new HttpListener();
                httpListener.Prefixes.Add(prefix);
                httpListener.Start();

                var launchSuccess = BrowserLauncher.Launch(logoutUri.ToString());
                if (!launchSuccess)
                {
                    return false;
                }

                // The first request to the listener, whatever its path, is taken as the browser
                // returning from logout.
                var context = httpListener.GetContext();

                CloseBrowser(context);

                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Exception occurred while logging out", ex);
                return false;
            }
            finally
            {
                // Runs on every exit, including the early false return, so the prefix is released
                // each time.
                if (httpListener != null)
                {
                    if (httpListener.IsListening)
                    {
                        httpListener.Stop();
                    }
                    httpListener.Close();
                }
            }

        }

        private void CloseBrowser(HttpListenerContext context)
        {

            // Minimal page whose load handler closes the browser tab that the redirect landed on.
            string closeWindow =
                "<BODY><script type='text/javascript'>\twindow.onload = function() { window.close(); }; </script></BODY>";
            
            RespondToHttpContext(context, closeWindow);
        }

        /// <summary>
        /// Binding to port 0 on loopback lets the OS pick a free ephemeral port. The port is read
        /// and the listener is stopped, which frees it for HttpListener.
        /// </summary>
        private int GetRandomUnusedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Encodes the text as UTF-8 and sets ContentLength64 to the byte count, not the character
        /// count, before writing the body.
        /// </summary>
        private void RespondToHttpContext(HttpListenerContext context, string response)
        {
            var buffer = Encoding.UTF8.GetBytes(response);
            context.Response.ContentLength64 = buffer.Length;
            var output = context.Response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Maps the environment setting to a base site address. Any unrecognized value falls back
        /// to the production address. Each read queries the registry again through environment.
        /// </summary>
        public string accountWebUri
        {
            get
            {
                switch (environment)
                {
                    case "prod":
                        return "https://www.account.example/";
                    case "stage":
                        return "https://stage.account.example/";
                    case "test":
                        return "https://test.account.example/";
                    case "dev":
                        return "https://dev.account.example/";
                    default:
                        return "https://www.account.example/";
                }
            }
        }
        /// <summary>
        /// Read from the local-machine registry on every access and lowercased, so "Stage" matches
        /// "stage". "prod" is passed as the lookup default, and it is also returned when reading
        /// throws.
        /// </summary>
        public string environment
        {
            get
            {
                string env = "prod";
                try
                {
                    string keyname = @"Software\BRARIBEX\BRARIBEX Account\";
                    env = Registry.GetStringValue(Registry.Hive.LocalMachine, keyname, "Environment", "prod")
                        .ToLower();
                    Log.Info("environment: " + env);
                }
                catch (Exception e)
                {
                    Log.Error("cannot read environment setting, exception={0}", e.Message);
                }
                return env;
            }
        }
    }
}
