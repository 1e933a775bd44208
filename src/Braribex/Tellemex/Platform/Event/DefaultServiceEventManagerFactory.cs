/*
 * Builds service event managers that fetch the list of push channels a client may subscribe to and
 * keep subscriptions in memory. The factory copies its account data into a new
 * DefaultServiceEventManager, which passes it to an AccountProxy. A channel-list request resolves
 * a service URI from config or country settings, then POSTs the client type with retries and token
 * refresh. It parses the "channels" array from the response and puts it after a configurable
 * default channel list. Sync and async paths mirror each other step for step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Store;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Event
{
    internal class DefaultServiceEventManagerFactory : ServiceEventManagerFactory
    {
        public DefaultServiceEventManagerFactory(Account accountIdentity)
            : base(accountIdentity)
        {
            // Do nothing
        }

        public DefaultServiceEventManagerFactory(string accountId, string accountToken)
            : base(accountId, accountToken)
        {
            // Do nothing
        }

        /// <summary>
        /// A new manager is built on every call; nothing is cached here.
        /// </summary>
        protected override ServiceEventManager OnGetServiceEventManager()
        {
            var manager = new DefaultServiceEventManager();

            if (AccountIdentity != null)
            {
                manager.SetAccount(AccountIdentity);
            }

            // Runs after the Account branch, so when both are present the proxy gets the account
            // and also the fallback id and token.
            if (!string.IsNullOrWhiteSpace(AccountId) && !string.IsNullOrWhiteSpace(AccountToken))
            {
                manager.SetAccount(AccountId, AccountToken);
            }

            return manager;
        }

        /// <summary>
        /// Subscription state lives only in this instance's list. The On* overrides delegate to
        /// virtual OnOverride* methods so a subclass can replace subscription handling without
        /// touching the channel-list fetch.
        /// </summary>
        public class DefaultServiceEventManager : ServiceEventManager
        {
            private const string GetAvailableChannelListUriPath = "/api/notification-push/v1/channels";
            private const string ResponseJsonKeyGetAvailableChannelListChannels = "channels";
            /// <summary>
            /// Created once in the constructor; every request uses it for token checks, refresh and
            /// building service requests.
            /// </summary>
            private readonly AccountProxy _accountProxy;
            /// <summary>
            /// Not synchronized; concurrent subscribe and cancel calls share this list unguarded.
            /// </summary>
            private List<string> _subscribedChannelList = new List<string>();

            public DefaultServiceEventManager()
            {
                _accountProxy = new AccountProxy();

                Logger.GetInstance(typeof(DefaultServiceEventManager))
                    .Warn("This is a default class for overriding. DO NOT use it in production environment.");
            }

            /// <summary>
            /// The base URI comes from the "BraribexTellemexPlatformEventBaseUri" config key first, then
            /// the country settings' "notification" service, then the built-in default. Trailing
            /// slashes are trimmed so the path joins with a single slash: "base/" becomes
            /// "base/api/notification-push/v1/channels". new Uri throws UriFormatException on a
            /// malformed base.
            /// </summary>
            private static Uri DoGetGetAvailableChannelListServiceUriWith(
                CountrySettingManager.CountrySettings countrySettings)
            {
                // The config value wins even when country settings exist. A null countrySettings
                // or a missing "notification" entry only leaves the fallback argument null.
                string serviceBaseUri =
                    Config.GetInstance().Get("BraribexTellemexPlatformEventBaseUri",
                        countrySettings?.GetServiceBaseUri("notification")?.ToString());

                if (string.IsNullOrWhiteSpace(serviceBaseUri))
                {
                    serviceBaseUri = FeatureFactory.Internal.EventServiceEventBaseUri;
                }

                return new Uri(serviceBaseUri.TrimEnd('/') + GetAvailableChannelListUriPath);
            }

            /// <summary>
            /// Makes up to retryCount + 1 attempts. A failed token check asks for a refresh, waits
            /// and uses up an attempt. An Ok response with non-blank content ends the loop,
            /// ServerError and NotAvailable return at once, and any other outcome keeps its body as
            /// errorContent and waits before the next attempt.
            /// </summary>
            private static GetAvailableChannelListResult GetAvailableChannelListFromUri(AccountProxy accountProxy,
                Uri uri, string clientType)
            {
                int connectionRetryCount = GetConnectionRetryCount();
                int connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();

                var content = string.Empty;
                var errorContent = string.Empty;

                // Counts down from retryCount to 0 inclusive: retryCount 3 gives attempts at index
                // 3, 2, 1, 0, four in all.
                for (var index = connectionRetryCount; index >= 0; index--)
                {
                    if (!accountProxy.TokenVerifyManually())
                    {
                        accountProxy.RequestTokenRefresh();

                        // The condition never becomes true, so this just blocks the calling thread
                        // for the full interval.
                        SpinWait.SpinUntil(
                            () => { return false; },
                            TimeSpan.FromSeconds(connectionRetryIntervalInSec)
                        );

                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(uri);

                    // A null request ends the loop at once with InvalidUri; no retry is made.
                    if (serviceRequest == null)
                    {
                        return new GetAvailableChannelListResult
                        {
                            Status = GetAvailableChannelListStatus.InvalidUri
                        };
                    }

                    // clientType is inserted into the JSON body as is, so the request body is
                    // {"client_type":"<clientType>"}.
                    var response = serviceRequest
                        .SetVerb("POST")
                        .SetContentType("application/json")
                        .SetBody("{\"client_type\":\"" + clientType + "\"}")
                        .Process();

                    // An Ok response with blank content does not break. It reaches the
                    // errorContent assignment below, storing that blank body, and is retried.
                    if (response.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        content = response.Content;

                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            break;
                        }
                    }

                    if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return new GetAvailableChannelListResult
                        {
                            Status = GetAvailableChannelListStatus.ServerError
                        };
                    }

                    if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                    {
                        return new GetAvailableChannelListResult
                        {
                            Status = GetAvailableChannelListStatus.ServerNotAvailable
                        };
                    }

                    // Only the last failed body is kept; each new failure overwrites the one
                    // before.
                    errorContent = response.Content;

                    SpinWait.SpinUntil(
                        () => { return false; },
                        TimeSpan.FromSeconds(connectionRetryIntervalInSec)
                    );
                }

                // When no good content arrived, the last error body goes to the parser. It yields
                // Ok only if that body also carries a "channels" array.
                if (string.IsNullOrWhiteSpace(content) && !string.IsNullOrWhiteSpace(errorContent))
                {
                    content = errorContent;
                }

                return ParseGetAvailableChannelListResultFrom(content);
            }

            /// <summary>
            /// Async twin of GetAvailableChannelListFromUri with the same attempt count, status
            /// handling and fallback to the last error body. The token check and the request are
            /// awaited, but the waits between attempts still block the thread with SpinWait.
            /// </summary>
            private static async Task<GetAvailableChannelListResult> GetAvailableChannelListFromUriAsync(
                AccountProxy accountProxy, Uri uri, string clientType)
            {
                int connectionRetryCount = GetConnectionRetryCount();
                int connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();

                var content = string.Empty;
                var errorContent = string.Empty;

                for (var index = connectionRetryCount; index >= 0; index--)
                {
                    if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                    {
                        accountProxy.RequestTokenRefresh();

                        SpinWait.SpinUntil(
                            () => { return false; },
                            TimeSpan.FromSeconds(connectionRetryIntervalInSec)
                        );

                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(uri);

                    if (serviceRequest == null)
                    {
                        return new GetAvailableChannelListResult
                        {
                            Status = GetAvailableChannelListStatus.InvalidUri
                        };
                    }

                    var response = await serviceRequest
                        .SetVerb("POST")
                        .SetContentType("application/json")
                        .SetBody("{\"client_type\":\"" + clientType + "\"}")
                        .ProcessAsync()
                        .ConfigureAwait(false);

                    if (response.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        content = response.Content;

                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            break;
                        }
                    }

                    if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return new GetAvailableChannelListResult
                        {
                            Status = GetAvailableChannelListStatus.ServerError
                        };
                    }

                    if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                    {
                        return new GetAvailableChannelListResult
                        {
                            Status = GetAvailableChannelListStatus.ServerNotAvailable
                        };
                    }

                    errorContent = response.Content;

                    SpinWait.SpinUntil(
                        () => { return false; },
                        TimeSpan.FromSeconds(connectionRetryIntervalInSec)
                    );
                }

                if (string.IsNullOrWhiteSpace(content) && !string.IsNullOrWhiteSpace(errorContent))
                {
                    content = errorContent;
                }

                return ParseGetAvailableChannelListResultFrom(content);
            }

            /// <summary>
            /// Country settings come from the factory instance tied to this proxy; the URI choice
            /// itself is shared with the async path.
            /// </summary>
            private static Uri GetGetAvailableChannelListServiceUriWith(AccountProxy accountProxy)
            {
                return DoGetGetAvailableChannelListServiceUriWith(CountrySettingManagerFactory
                    .GetInstance(accountProxy)
                    .GetCountrySettingManager()
                    .GetCountrySettings());
            }

            private static async Task<Uri> GetGetAvailableChannelListServiceUriWithAsync(AccountProxy accountProxy)
            {
                return DoGetGetAvailableChannelListServiceUriWith(await CountrySettingManagerFactory
                    .GetInstance(accountProxy)
                    .GetCountrySettingManager()
                    .GetCountrySettingsAsync()
                    .ConfigureAwait(false));
            }

            /// <summary>
            /// A configured count below 0 or above ten times the built-in default falls back to the
            /// default; with a default of 3, a configured 50 becomes 3 while 30 is kept.
            /// </summary>
            private static int GetConnectionRetryCount()
            {
                var defaultValue = FeatureFactory.Internal.EventServiceEventRetryCount;

                var retryCount =
                    Config.GetInstance().GetInt("BraribexTellemexPlatformEventServiceEventConnectionRetryCount",
                        defaultValue);

                if (retryCount < 0 || retryCount > defaultValue * 10)
                {
                    retryCount = defaultValue;
                }

                return retryCount;
            }

            /// <summary>
            /// Same clamping as the retry count but with a factor of 1000; a negative or too large
            /// configured interval becomes the built-in default in seconds.
            /// </summary>
            private static int GetConnectionRetryIntervalInSec()
            {
                var defaultValue = FeatureFactory.Internal.EventServiceEventConnectionRetryIntervalInSec;

                var retryIntervalInSec =
                    Config.GetInstance().GetInt("BraribexTellemexPlatformEventServiceEventConnectionRetryIntervalInSec",
                        defaultValue);

                if (retryIntervalInSec < 0 || retryIntervalInSec > defaultValue * 1000)
                {
                    retryIntervalInSec = defaultValue;
                }

                return retryIntervalInSec;
            }

            /// <summary>
            /// Expects a JSON object whose "list" key holds an array of strings, such as
            /// {"list":["a","b"]} giving ["a","b"]. A string that cannot be parsed, or one without
            /// "list", is logged and yields an empty list rather than an error.
            /// </summary>
            private static List<string> GetDefaultChannelList()
            {
                var list = new List<string>();

                var channelListJsonString =
                    Config.GetInstance().Get("BraribexTellemexPlatformEventServiceEventDefaultChannelListJsonString",
                        FeatureFactory.Internal.EventServiceEventDefaultChannelListJsonString);

                // Config.Get may return a blank configured value, so the built-in string is
                // applied again here.
                if (string.IsNullOrWhiteSpace(channelListJsonString))
                {
                    channelListJsonString = FeatureFactory.Internal.EventServiceEventDefaultChannelListJsonString;
                }

                var jsonObject = JsonFactory.GetInstance().GetJsonObject(channelListJsonString);

                if (jsonObject == null)
                {
                    Logger.GetInstance(typeof(DefaultServiceEventManager))
                        .Error(
                            "Can not parse default channel list json string: " + channelListJsonString);

                    return list;
                }

                var jsonArrayChannelList = jsonObject.ParseJsonArray("list");

                if (jsonArrayChannelList == null)
                {
                    Logger.GetInstance(typeof(DefaultServiceEventManager))
                        .Error(
                            "Can not parse default channel list: " + channelListJsonString);

                    return list;
                }

                // Blank entries are skipped, so ["a","", " "] yields just ["a"].
                for (var i = 0; i < jsonArrayChannelList.Size(); i++)
                {
                    string channel = jsonArrayChannelList.ParseString(i);

                    if (string.IsNullOrWhiteSpace(channel))
                    {
                        continue;
                    }

                    list.Add(channel);
                }

                return list;
            }

            /// <summary>
            /// Returns InvalidResponse when content is not a JSON object or lacks a "channels"
            /// array. Otherwise it returns Ok with the non-blank strings in array order, so
            /// {"channels":[]} is still Ok with no channels.
            /// </summary>
            private static GetAvailableChannelListResult ParseGetAvailableChannelListResultFrom(string content)
            {
                var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);

                if (jsonObject == null)
                {
                    Logger.GetInstance(typeof(DefaultServiceEventManager))
                        .Error(
                            "Can not parse channel list result: " + content);

                    return new GetAvailableChannelListResult
                    {
                        Status = GetAvailableChannelListStatus.InvalidResponse
                    };
                }

                var jsonArrayChannelList = jsonObject.ParseJsonArray(ResponseJsonKeyGetAvailableChannelListChannels);

                if (jsonArrayChannelList == null)
                {
                    Logger.GetInstance(typeof(DefaultServiceEventManager))
                        .Error(
                            "Can not parse channel list: " + content);

                    return new GetAvailableChannelListResult
                    {
                        Status = GetAvailableChannelListStatus.InvalidResponse
                    };
                }

                var result = new GetAvailableChannelListResult
                {
                    Status = GetAvailableChannelListStatus.Ok
                };

                for (var i = 0; i < jsonArrayChannelList.Size(); i++)
                {
                    string channel = jsonArrayChannelList.ParseString(i);

                    if (string.IsNullOrWhiteSpace(channel))
                    {
                        continue;
                    }

                    result.ChannelList.Add(channel);
                }

                return result;
            }

            protected override bool OnCancelSubscription(string channel)
            {
                return OnOverrideCancelSubscription(channel);
            }

            /// <summary>
            /// A non-Ok fetch result is logged and returned unchanged. On Ok the returned list
            /// starts with the default channels, followed by the server channels in server order.
            /// Duplicates between the two lists are kept.
            /// </summary>
            protected override GetAvailableChannelListResult OnGetAvailableChannelList(string clientType)
            {
                Uri uri = GetGetAvailableChannelListServiceUriWith(_accountProxy);

                if (uri == null)
                {
                    Logger.GetInstance(typeof(DefaultServiceEventManager))
                        .Error(
                            "Invalid get channel list service URI");

                    return new GetAvailableChannelListResult
                    {
                        Status = GetAvailableChannelListStatus.InvalidUri
                    };
                }

                GetAvailableChannelListResult result = GetAvailableChannelListFromUri(_accountProxy, uri, clientType);

                if (result.Status != GetAvailableChannelListStatus.Ok)
                {
                    Logger.GetInstance(typeof(DefaultServiceEventManager))
                        .Error(
                            result.Status.ToString());

                    return result;
                }

                // The default list is rebuilt from config on each call, so a config change shows
                // up on the next fetch.
                var finalResult = new GetAvailableChannelListResult
                {
                    Status = GetAvailableChannelListStatus.Ok,
                    ChannelList = GetDefaultChannelList()
                };

                finalResult.ChannelList.AddRange(
                    result.ChannelList.Where(channel => { return !string.IsNullOrWhiteSpace(channel); }));

                return finalResult;
            }

            protected override List<string> OnGetSubscribedChannelList()
            {
                return OnOverrideGetSubscribedChannelList();
            }

            /// <summary>
            /// Async twin of OnGetAvailableChannelList: the URI and the fetch are awaited, then
            /// results merge the same way with defaults first.
            /// </summary>
            protected override async Task<GetAvailableChannelListResult> OnGetAvailableChannelListAsync(
                string clientType)
            {
                Uri uri = await GetGetAvailableChannelListServiceUriWithAsync(_accountProxy).ConfigureAwait(false);

                if (uri == null)
                {
                    Logger.GetInstance(typeof(DefaultServiceEventManager))
                        .Error(
                            "Invalid get channel list service URI");

                    return new GetAvailableChannelListResult
                    {
                        Status = GetAvailableChannelListStatus.InvalidUri
                    };
                }

                GetAvailableChannelListResult result =
                    await GetAvailableChannelListFromUriAsync(_accountProxy, uri, clientType).ConfigureAwait(false);

                if (result.Status != GetAvailableChannelListStatus.Ok)
                {
                    Logger.GetInstance(typeof(DefaultServiceEventManager))
                        .Error(
                            result.Status.ToString());

                    return result;
                }

                var finalResult = new GetAvailableChannelListResult
                {
                    Status = GetAvailableChannelListStatus.Ok,
                    ChannelList = GetDefaultChannelList()
                };

                finalResult.ChannelList.AddRange(
                    result.ChannelList.Where(channel => { return !string.IsNullOrWhiteSpace(channel); }));

                return finalResult;
            }

            /// <summary>
            /// Removes one occurrence and reports whether the channel was subscribed; an unknown
            /// channel returns false.
            /// </summary>
            protected virtual bool OnOverrideCancelSubscription(string channel)
            {
                if (_subscribedChannelList.Contains(channel))
                {
                    _subscribedChannelList.Remove(channel);

                    return true;
                }

                return false;
            }

            /// <summary>
            /// Returns the field itself, not a copy, so changes made by the caller change this
            /// manager's subscriptions.
            /// </summary>
            protected virtual List<string> OnOverrideGetSubscribedChannelList()
            {
                return _subscribedChannelList;
            }

            /// <summary>
            /// Keeps the list free of duplicates: subscribing twice returns true, then false.
            /// </summary>
            protected virtual bool OnOverrideSubscribe(string channel)
            {
                if (!_subscribedChannelList.Contains(channel))
                {
                    _subscribedChannelList.Add(channel);

                    return true;
                }

                return false;
            }

            /// <summary>
            /// Reports true even when nothing was subscribed.
            /// </summary>
            protected virtual bool OnOverrideUnsubscribeAll()
            {
                _subscribedChannelList.Clear();

                return true;
            }

            protected override ServiceEventManager OnSetAccount(Account account)
            {
                _accountProxy.SetAccount(account);

                return this;
            }

            /// <summary>
            /// These become fallback credentials on the proxy rather than replacing any Account set
            /// through the other overload.
            /// </summary>
            protected override ServiceEventManager OnSetAccount(string accountId, string accountToken)
            {
                _accountProxy.SetFallbackAccountId(accountId).SetFallbackAccessToken(accountToken);

                return this;
            }

            protected override bool OnSubscribe(string channel)
            {
                return OnOverrideSubscribe(channel);
            }

            protected override bool OnUnsubscribeAll()
            {
                return OnOverrideUnsubscribeAll();
            }

            /// <summary>
            /// Raises a ServiceEvent that carries only the given data to whatever listeners the
            /// base class has, without any network call.
            /// </summary>
            public void Publish(string data)
            {
                Logger.GetInstance(typeof(DefaultServiceEventManager))
                    .Warn("Publish is for testing only!");

                NotifyServiceEventReceived(new ServiceEvent
                {
                    Data = data
                });
            }
        }
    }
}
