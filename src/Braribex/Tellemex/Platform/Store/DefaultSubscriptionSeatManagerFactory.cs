#if PLATFORM_STORE

using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Net;
using Braribex.Vita.Core.Runtime;
using Braribex.Vita.Core.ServiceProcess;
using Braribex.Tellemex.Platform.Identity;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Braribex.Tellemex.Platform.Store
{
    internal class DefaultSubscriptionSeatManagerFactory : SubscriptionSeatManagerFactory
    {
        public DefaultSubscriptionSeatManagerFactory(string accountId, string accountToken) : base(accountId, accountToken)
        {
        }

        public DefaultSubscriptionSeatManagerFactory(Account accountIdentity) : base(accountIdentity)
        {
        }

        protected override SubscriptionSeatManager OnGetSubscriptionSeatManager()
        {
            var manager = new DefaultSubscriptionSeatManager();

            return AccountIdentity != null
                ? manager.SetAccount(AccountIdentity)
                : manager.SetAccount(AccountId, AccountToken);
        }

        public class DefaultSubscriptionSeatManager : SubscriptionSeatManager
        {
            private const string SeatAvailabilityUriPathTemplate =
                "/api/drm/v1/u/concurrent/check/{0}";

            private readonly AccountProxy _accountProxy;

            private static async Task<CheckSeatAvailabilityResult> CheckSeatAvailabilityFromUriAsync(
                AccountProxy accountProxy, Uri uri)
            {
                var retryCount = GetSeatAvailabilityConnectionRetryCount();
                var retryIntervalInSec = GetSeatAvailabilityConnectionRetryIntervalInSec();
                var content = string.Empty;
                for (var i = retryCount; i >= 0; i--)
                {
                    if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                        continue;
                    }

                    var request = accountProxy.GetServiceRequest(uri);
                    if (request == null)
                    {
                        return new CheckSeatAvailabilityResult
                        {
                            Status = CheckSeatAvailabilityStatus.InvalidUri
                        };
                    }

                    var response = await request.ProcessAsync().ConfigureAwait(false);
                    if (response.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        return new CheckSeatAvailabilityResult
                        {
                            Availability = SeatAvailability.Available,
                            Status = CheckSeatAvailabilityStatus.Ok
                        };
                    }
                    if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                    {
                        return new CheckSeatAvailabilityResult
                        {
                            Status = CheckSeatAvailabilityStatus.NetworkError
                        };
                    }
                    if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return new CheckSeatAvailabilityResult
                        {
                            Status = CheckSeatAvailabilityStatus.ServerError
                        };
                    }
                    if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                    {
                        return new CheckSeatAvailabilityResult
                        {
                            Status = CheckSeatAvailabilityStatus.ServerNotAvailable
                        };
                    }
                    content = response.Content;
                    if (response.HttpStatus == System.Net.HttpStatusCode.Forbidden)
                    {
                        var json =
                            Vita.Core.Json.JsonFactory.GetInstance()
                                .GetJsonObject(content);
                        var code = json?.ParseString("code");
                        var message = json?.ParseString("message");
                        if ("400.205".Equals(code) || "concurrent apps exceed limit.".Equals(message))
                        {
                            return new CheckSeatAvailabilityResult
                            {
                                Availability = SeatAvailability.LimitExceeded,
                                Status = CheckSeatAvailabilityStatus.Ok
                            };
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                }

                Logger.GetInstance(typeof(DefaultContentSeatManagerFactory.DefaultContentSeatManager))
                    .Error("Unexpected response in async: " + content,
                        nameof(CheckSeatAvailabilityFromUriAsync));
                return new CheckSeatAvailabilityResult();
            }

            private static async Task<Uri> GetSeatAvailabilityServiceUriWithAsync(
                AccountProxy accountProxy, string appId)
            {
                var countrySettings =
                    await CountrySettingManagerFactory.GetInstance(accountProxy)
                        .GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false);
                return DoGetSeatAvailabilityServiceUriWith(countrySettings, appId);
            }

            protected override async Task<CheckSeatAvailabilityResult> OnCheckSeatAvailabilityAsync(string appId)
            {
                var accountProxy = _accountProxy;
                var uri = await GetSeatAvailabilityServiceUriWithAsync(_accountProxy, appId).ConfigureAwait(false);
                return await CheckSeatAvailabilityFromUriAsync(accountProxy, uri).ConfigureAwait(false);
            }

            public DefaultSubscriptionSeatManager()
            {
                _accountProxy = new AccountProxy();
            }

            private static CheckSeatAvailabilityResult CheckSeatAvailabilityFromUri(AccountProxy accountProxy,
                Uri uri)
            {
                var retryCount = GetSeatAvailabilityConnectionRetryCount();
                var retryIntervalInSec = GetSeatAvailabilityConnectionRetryIntervalInSec();
                var content = string.Empty;
                for (var i = retryCount; i >= 0; i--)
                {
                    if (!accountProxy.TokenVerifyManually())
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                        continue;
                    }

                    var request = accountProxy.GetServiceRequest(uri);
                    if (request == null)
                    {
                        return new CheckSeatAvailabilityResult
                        {
                            Status = CheckSeatAvailabilityStatus.InvalidUri
                        };
                    }

                    var response = request.Process();
                    if (response.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        return new CheckSeatAvailabilityResult
                        {
                            Availability = SeatAvailability.Available,
                            Status = CheckSeatAvailabilityStatus.Ok
                        };
                    }
                    if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                    {
                        return new CheckSeatAvailabilityResult
                        {
                            Status = CheckSeatAvailabilityStatus.NetworkError
                        };
                    }
                    if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return new CheckSeatAvailabilityResult
                        {
                            Status = CheckSeatAvailabilityStatus.ServerError
                        };
                    }
                    if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                    {
                        return new CheckSeatAvailabilityResult
                        {
                            Status = CheckSeatAvailabilityStatus.ServerNotAvailable
                        };
                    }
                    content = response.Content;
                    if (response.HttpStatus == System.Net.HttpStatusCode.Forbidden)
                    {
                        var json =
                            Vita.Core.Json.JsonFactory.GetInstance()
                                .GetJsonObject(content);
                        var code = json?.ParseString("code");
                        var message = json?.ParseString("message");
                        if ("400.205".Equals(code) || "concurrent apps exceed limit.".Equals(message))
                        {
                            return new CheckSeatAvailabilityResult
                            {
                                Availability = SeatAvailability.LimitExceeded,
                                Status = CheckSeatAvailabilityStatus.Ok
                            };
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                }

                Logger.GetInstance(typeof(DefaultContentSeatManagerFactory.DefaultContentSeatManager))
                    .Error("Unexpected response: " + content,
                        nameof(CheckSeatAvailabilityFromUri));
                return new CheckSeatAvailabilityResult();
            }

            private static Uri DoGetSeatAvailabilityServiceUriWith(CountrySettingManager.CountrySettings countrySettings, string appId)
            {
                var baseUri = Vita.Core.Config.Config.GetInstance().Get("BraribexTellemexPlatformStoreDrmBaseUri",
                    countrySettings?.GetServiceBaseUri("drm")?.ToString());
                if (string.IsNullOrWhiteSpace(baseUri))
                {
                    baseUri = Util.FeatureFactory.Internal.StoreDrmBaseUri;
                }

                return new Uri(
                    string.Format(baseUri.TrimEnd('/') + SeatAvailabilityUriPathTemplate, appId));
            }

            private static int GetSeatAvailabilityConnectionRetryCount()
            {
                var defaultValue = Util.FeatureFactory.Internal.StoreDrmConnectionRetryCount;
                var value = Vita.Core.Config.Config.GetInstance()
                    .GetInt("BraribexTellemexPlatformStoreDrmConnectionRetryCount", defaultValue);
                if (value < 0 || value > defaultValue * 10)
                {
                    value = defaultValue;
                }

                return value;
            }

            private static int GetSeatAvailabilityConnectionRetryIntervalInSec()
            {
                var defaultValue = Util.FeatureFactory.Internal.StoreDrmConnectionRetryIntervalInSec;
                var value = Vita.Core.Config.Config.GetInstance()
                    .GetInt("BraribexTellemexPlatformStoreDrmConnectionRetryIntervalInSec", defaultValue);
                if (value < 0 || value > defaultValue * 1000)
                {
                    value = defaultValue;
                }

                return value;
            }

            private static Uri GetSeatAvailabilityServiceUriWith(AccountProxy accountProxy, string appId)
            {
                var countrySettings =
                        CountrySettingManagerFactory.GetInstance(accountProxy)
                            .GetCountrySettingManager().GetCountrySettings();

                    return DoGetSeatAvailabilityServiceUriWith(countrySettings, appId);
            }

            protected override CheckSeatAvailabilityResult OnCheckSeatAvailability(string appId)
            {
                return CheckSeatAvailabilityFromUri(_accountProxy, GetSeatAvailabilityServiceUriWith(_accountProxy, appId));
            }

            protected override SubscriptionSeatManager OnSetAccount(Account account)
            {
                _accountProxy.SetAccount(account);
                return this;
            }

            protected override SubscriptionSeatManager OnSetAccount(string accountId, string accountToken)
            {
                _accountProxy.SetFallbackAccountId(accountId)
                    .SetFallbackAccessToken(accountToken);
                return this;
            }
        }
    }
}
#endif
