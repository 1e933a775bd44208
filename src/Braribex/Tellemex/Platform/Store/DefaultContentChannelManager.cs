/*
 * Looks up, for each requested app id, which store channel types a content service lists for it,
 * and caches the answer per account, app and service URI in one preference store. A call enters
 * through OnGetContentChannelList or OnGetContentChannelListAsync, which pick the release path for
 * a blank branch and the beta path otherwise. Each path resolves a service URI from the country
 * settings and reads the cache. It then either returns the cache, starting a background refresh
 * when it is stale, or POSTs the app ids with retries, parses the JSON reply and writes it back.
 * Sync and async members follow the same steps, and every path is handed the same AccountProxy
 * field, whose account id is part of every cache key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Crypto;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Preference;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Preference;
using Braribex.Tellemex.Platform.Util;
using Convert = Braribex.Vita.Core.Util.Convert;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Implements the ContentChannelManager hooks with a preference-backed cache in front of a
    /// content service, with separate request and response formats for beta and release.
    /// </summary>
    internal class DefaultContentChannelManager : ContentChannelManager
    {
        /// <summary>
        /// These suffixes are appended to one SHA-1 hex key per (account, app, URI), so each cached
        /// app occupies three preference entries: its checksum, its JSON data and the UTC
        /// millisecond time it was fetched.
        /// </summary>
        private const string KeySuffixChecksum = "_ckm";
        private const string KeySuffixData = "_data";
        private const string KeySuffixTimestampInMilli = "_tms";
        /// <summary>
        /// Name of the preference store loaded for both reading and writing; every entry this class
        /// keeps lives in it.
        /// </summary>
        private const string Label = "content_channel";

        /// <summary>
        /// Created in the constructor and changed only through OnSetAccount; it supplies the
        /// account id for cache keys, the token checks and the service requests, and background
        /// refresh tasks capture it.
        /// </summary>
        private readonly AccountProxy _accountProxy;

        #region Async

        /// <summary>
        /// Loads the store without blocking and delegates to the shared reader, so the async and
        /// sync paths decode the cache identically.
        /// </summary>
        private static async Task<GetContentChannelListResult> GetContentChannelListFromPreferencesAsync(AccountProxy accountProxy, Uri uri, List<string> appIdList)
        {
            var preferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label).ConfigureAwait(false);
            var result = DoGetContentChannelListFromPreferences(preferences, accountProxy, uri, appIdList);
            return result;
        }

        /// <summary>
        /// POSTs the beta request with retries and hands the last body to the beta parser.
        /// Outcomes: InvalidData for an empty id list, InvalidUri when no request can be built,
        /// ServerError on the first server error, otherwise whatever the parser makes of the body.
        /// </summary>
        private static async Task<GetContentChannelListResult> GetContentChannelListFromUriInBetaAsync(AccountProxy accountProxy, Uri uri, List<string> appIdList)
        {
            if (appIdList == null || appIdList.Count <= 0)
            {
                Logger.GetInstance(typeof(DefaultContentChannelManager)).Error("Invalid app id list in async", "GetContentChannelListFromUriInBetaAsync");
                return new GetContentChannelListResult
                {
                    Status = ServiceManagerFactory.ResultStatus.InvalidData
                };
            }

            // Attempts run for i = retryCount down to 0 inclusive, so there are retryCount + 1 of
            // them; with retryCount 2 the loop tries at most three times.
            int retryCount = FeatureFactory.Internal.StoreCmsConnectionRetryCount;
            int retryIntervalInSec = FeatureFactory.Internal.StoreCmsConnectionRetryIntervalInSec;
            var content = string.Empty;
            for (int i = retryCount; i >= 0; i--)
            {
                
                // A failed token check asks for a refresh, waits one interval and uses up an
                // attempt without sending anything; if every attempt fails here, content stays
                // empty and the parser returns InvalidResponse.
                if(!await accountProxy.TokenVerifyManuallyAsync()
                    .ConfigureAwait(false))
                {
                    accountProxy.RequestTokenRefresh();
                    // SpinUntil with a condition that is always false returns only when the
                    // timeout passes, so this waits the full interval and holds the current thread
                    // instead of yielding as an await would.
                    SpinWait.SpinUntil(() =>
                    {
                        return false;
                    }, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                // A null request ends the call at once with InvalidUri; this case is not retried.
                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new GetContentChannelListResult {Status = ServiceManagerFactory.ResultStatus.InvalidUri};
                }

                var serviceResponse = await serviceRequest.SetVerb("POST")
                    .SetBody(GetContentChannelListRequestBodyInBeta(appIdList))
                    .SetAccept("application/json")
                    .SetContentType("application/json")
                    .ProcessAsync()
                    .ConfigureAwait(false);
                // Only a non-blank OK body ends the loop early. An OK with a blank body, and any
                // status other than OK or ServerError, fall through to the wait and the next
                // attempt.
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = serviceResponse.Content;

                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }
                }

                // A server error is final: the method returns ServerError without further
                // attempts, and the parser never runs.
                if(serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetContentChannelListResult {Status = ServiceManagerFactory.ResultStatus.ServerError};
                }

                // Every attempt that neither returned nor broke out of the loop waits one interval
                // here, including the last one before the loop ends.
                SpinWait.SpinUntil(() =>
                {
                    return false;
                }, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            // Reached after a break or when attempts run out; in the latter case content is empty
            // or blank, and the parser reports InvalidResponse.
            return ParseContentChannelListResultInBetaFrom(appIdList, content);
        }

        /// <summary>
        /// Same retry, wait and status handling as the beta fetch; only the request body and the
        /// parser applied to the reply differ.
        /// </summary>
        private static async Task<GetContentChannelListResult> GetContentChannelListFromUriInReleaseAsync(AccountProxy accountProxy, Uri uri, List<string> appIdList)
        {
            if (appIdList == null || appIdList.Count <= 0)
            {
                Logger.GetInstance(typeof(DefaultContentChannelManager)).Error("Invalid app id list async", "GetContentChannelListFromUriInReleaseAsync");
                return new GetContentChannelListResult
                {
                    Status = ServiceManagerFactory.ResultStatus.InvalidData
                };
            }
            int retryCount = FeatureFactory.Internal.StoreCmsConnectionRetryCount;
            int retryIntervalInSec = FeatureFactory.Internal.StoreCmsConnectionRetryIntervalInSec;
            var content = string.Empty;
            for (int i = retryCount; i >= 0; i--)
            {

                if(!await accountProxy.TokenVerifyManuallyAsync()
                    .ConfigureAwait(false))
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() =>
                    {
                        return false;
                    }, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new GetContentChannelListResult {Status = ServiceManagerFactory.ResultStatus.InvalidUri};
                }

                var serviceResponse = await serviceRequest.SetVerb("POST")
                    .SetBody(GetContentChannelListRequestBodyInRelease(appIdList))
                    .SetAccept("application/json")
                    .SetContentType("application/json")
                    .ProcessAsync()
                    .ConfigureAwait(false);
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = serviceResponse.Content;

                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }
                }

                if(serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetContentChannelListResult {Status = ServiceManagerFactory.ResultStatus.ServerError};
                }

                SpinWait.SpinUntil(() =>
                {
                    return false;
                }, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            return ParseContentChannelListResultInReleaseFrom(appIdList, content);
        }

        /// <summary>
        /// Resolves the beta URI, reads the cache and then branches on the sync type. FromCache
        /// returns the cached result at once. Any other sync type fetches from the network, stores
        /// a successful reply and returns it; a failed fetch is returned as is and leaves the cache
        /// untouched.
        /// </summary>
        private async Task<GetContentChannelListResult> GetContentChannelListInBetaAsync(ServiceManagerFactory.SyncType syncType, List<string> appIdList)
        {
            var serviceUri = await GetContentChannelListServiceUriInBetaWithAsync(_accountProxy).ConfigureAwait(false);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultContentChannelManager)).Error("Invalid beta content channel list service URI in async", "GetContentChannelListInBetaAsync");
                return new GetContentChannelListResult
                {
                    Status = ServiceManagerFactory.ResultStatus.InvalidUri
                };
            }

            // The cache is read before the sync type is checked, so non-FromCache calls also pay
            // for this read even though the network result replaces it.
            var result = await GetContentChannelListFromPreferencesAsync(_accountProxy, serviceUri, appIdList).ConfigureAwait(false);

            // Timestamps here are UTC milliseconds, the same unit as CheckedTimeUtcInMilli and the
            // valid window.
            var currentTimeInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow);

            if (syncType == ServiceManagerFactory.SyncType.FromCache)
            {
                // Stale when the fetch time plus the valid window is already past, or when the
                // stored time lies in the future. Example: checked 1,000,000, window 60,000, now
                // 1,070,000 gives 1,060,000 < 1,070,000, so a refresh starts; a now of 900,000 is
                // earlier than the stored time and also triggers it.
                if (result.CheckedTimeUtcInMilli + GetValidTimeInMilli() < currentTimeInMilli || currentTimeInMilli < result.CheckedTimeUtcInMilli)
                {
                    // The refresh task is not awaited. The caller gets the cached result now,
                    // possibly stale or empty, and only a later call sees the new data. A failed
                    // fetch inside the task is dropped silently, and a failed save is only logged.
                    Task.Run(async () =>
                    {
                        var res = await GetContentChannelListFromUriInBetaAsync(_accountProxy, serviceUri, appIdList).ConfigureAwait(false);
                        if (res.Status != ServiceManagerFactory.ResultStatus.Ok)
                        {
                            return;
                        }

                        if (!await SetContentChannelListToPreferencesAsync(_accountProxy, res.ContentList, serviceUri, res.CheckedTimeUtcInMilli).ConfigureAwait(false))
                        {
                            Logger.GetInstance(typeof(DefaultContentChannelManager)).Error("Can not save content channel list in async", "GetContentChannelListInBetaAsync");
                        }
                        return;
                    });
                }
                return result;
            }

            // Network path for every sync type other than FromCache; the cached result read above
            // is discarded.
            result = await GetContentChannelListFromUriInBetaAsync(_accountProxy, serviceUri, appIdList).ConfigureAwait(false);
            if (result.Status != ServiceManagerFactory.ResultStatus.Ok)
            {
                return result;
            }

            // A failed save is logged but does not change the returned result; the caller still
            // gets the fresh data.
            if (!await SetContentChannelListToPreferencesAsync(_accountProxy, result.ContentList, serviceUri, result.CheckedTimeUtcInMilli).ConfigureAwait(false))
            {
                Logger.GetInstance(typeof(DefaultContentChannelManager)).Error("Can not save content channel list in async", "GetContentChannelListInBetaAsync");
            }

            return result;
        }

        /// <summary>
        /// Release counterpart of the beta flow: same cache read, staleness test, background
        /// refresh and store-on-success, with the release URI and fetch.
        /// </summary>
        private async Task<GetContentChannelListResult> GetContentChannelListInReleaseAsync(ServiceManagerFactory.SyncType syncType, List<string> appIdList)
        {
            var serviceUri = await GetContentChannelListServiceUriInReleaseWithAsync(_accountProxy).ConfigureAwait(false);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultContentChannelManager)).Error("Invalid release content channel list service URI in async", "GetContentChannelListInReleaseAsync");
                return new GetContentChannelListResult
                {
                    Status = ServiceManagerFactory.ResultStatus.InvalidUri
                };
            }

            var result = await GetContentChannelListFromPreferencesAsync(_accountProxy, serviceUri, appIdList).ConfigureAwait(false);

            var currentTimeInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow);

            if (syncType == ServiceManagerFactory.SyncType.FromCache)
            {
                // Same staleness rule as the beta path: expired window or a stored time later than
                // now.
                if (result.CheckedTimeUtcInMilli + GetValidTimeInMilli() < currentTimeInMilli || currentTimeInMilli < result.CheckedTimeUtcInMilli)
                {
                    Task.Run(async () =>
                    {
                        var res = await GetContentChannelListFromUriInReleaseAsync(_accountProxy, serviceUri, appIdList).ConfigureAwait(false);
                        if (res.Status != ServiceManagerFactory.ResultStatus.Ok)
                        {
                            return;
                        }

                        if (!await SetContentChannelListToPreferencesAsync(_accountProxy, res.ContentList, serviceUri, res.CheckedTimeUtcInMilli).ConfigureAwait(false))
                        {
                            Logger.GetInstance(typeof(DefaultContentChannelManager)).Error("Can not save content channel list in async", "GetContentChannelListInReleaseAsync");
                        }
                        return;
                    });
                }
                return result;
            }

            result = await GetContentChannelListFromUriInReleaseAsync(_accountProxy, serviceUri, appIdList).ConfigureAwait(false);
            if (result.Status != ServiceManagerFactory.ResultStatus.Ok)
            {
                return result;
            }

            if (!await SetContentChannelListToPreferencesAsync(_accountProxy, result.ContentList, serviceUri, result.CheckedTimeUtcInMilli).ConfigureAwait(false))
            {
                Logger.GetInstance(typeof(DefaultContentChannelManager)).Error("Can not save content channel list in async", "GetContentChannelListInReleaseAsync");
            }

            return result;
        }

        /// <summary>
        /// Takes the "cms" base URI from the account's country settings. When the settings or that
        /// entry are missing, null is passed to the feature factory, and a null URI from it makes
        /// the caller answer InvalidUri.
        /// </summary>
        private static async Task<Uri> GetContentChannelListServiceUriInBetaWithAsync(AccountProxy accountProxy)
        {
            var countrySettingManager = CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager();
            var countrySettings = await countrySettingManager.GetCountrySettingsAsync().ConfigureAwait(false);
            var uriBase = countrySettings?.GetServiceBaseUri("cms")?.ToString();

            return FeatureFactory.Internal.GetStoreCmsBetaContentServiceUriWith(uriBase);
        }

        /// <summary>
        /// Same lookup as the beta URI, but the base is turned into the release content service
        /// URI.
        /// </summary>
        private static async Task<Uri> GetContentChannelListServiceUriInReleaseWithAsync(AccountProxy accountProxy)
        {
            var countrySettingManager = CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager();
            var countrySettings = await countrySettingManager.GetCountrySettingsAsync().ConfigureAwait(false);
            var uriBase = countrySettings?.GetServiceBaseUri("cms")?.ToString();

            return FeatureFactory.Internal.GetStoreCmsReleaseContentServiceUriWith(uriBase);
        }

        #endregion Async

        /// <summary>
        /// Any non-blank branch selects beta, and the branch text is not used further; a null,
        /// empty or whitespace branch selects release.
        /// </summary>
        protected override Task<GetContentChannelListResult> OnGetContentChannelListAsync(ServiceManagerFactory.SyncType syncType, List<string> appIdList, string branch)
        {
            return string.IsNullOrWhiteSpace(branch)
                ? GetContentChannelListInReleaseAsync(syncType, appIdList)
                : GetContentChannelListInBetaAsync(syncType, appIdList);
        }

        /// <summary>
        /// Loads the store, stages the entries and commits them without blocking. The result is the
        /// commit's own success flag, and a null from the staging step counts as failure.
        /// </summary>
        private static async Task<bool> SetContentChannelListToPreferencesAsync(AccountProxy accountProxy, List<ContentChannelInfo> data, Uri uri, long checkedTime)
        {
            var preferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label).ConfigureAwait(false);
            var resultPreferences = DoSetContentChannelListToPreferences(preferences, data, accountProxy, uri, checkedTime);
            if (resultPreferences == null)
            {
                return false;
            }

            return await resultPreferences.CommitAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Each manager owns a fresh AccountProxy; an account must be set through OnSetAccount
        /// before token checks and requests can work for it.
        /// </summary>
        public DefaultContentChannelManager()
        {
            _accountProxy = new AccountProxy();
        }

        /// <summary>
        /// Matches the string against each ChannelType's description using case-sensitive Equals.
        /// With no match, FirstOrDefault gives default(ChannelType), the zero value; callers drop
        /// the result when it equals ChannelType.Unknown.
        /// </summary>
        private static ChannelType ConvertChannelTypeFrom(string content)
        {
            return ((ChannelType[]) Enum.GetValues(typeof(ChannelType))).FirstOrDefault(channelType => channelType.GetDescription().Equals(content));
        }

        /// <summary>
        /// Builds a map from app id to channel types from a beta reply shaped as contents[] of {id,
        /// extra_docs[]}. Only extra_docs objects whose key is "stores" count. In their
        /// attributes[], each {key, value} with a value above zero adds the channel whose
        /// description equals key.
        /// </summary>
        private static Dictionary<string, List<ChannelType>> ConvertChannelTypeListMapInBetaFrom(JsonObject jsonObject)
        {
            var result = new Dictionary<string, List<ChannelType>>();

            var contentsJsonArray = jsonObject.ParseJsonArray("contents");
            if (contentsJsonArray == null)
            {
                return result;
            }
            var contentsArraySize = contentsJsonArray.Size();

            for (var idxContents = 0; idxContents < contentsArraySize; idxContents++)
            {
                var contentsJsonObject = contentsJsonArray.ParseJsonObject(idxContents);
                if (contentsJsonObject == null)
                {
                    continue;
                }

                var id = contentsJsonObject.ParseString("id");
                if (string.IsNullOrWhiteSpace(id))
                {
                    continue;
                }

                // A content without an extra_docs array gets no map entry at all, while one with
                // extra_docs but no usable "stores" attribute gets an empty list; the parse step
                // treats these two cases differently.
                var extraDocsJsonArray = contentsJsonObject.ParseJsonArray("extra_docs");
                if (extraDocsJsonArray == null)
                {
                    continue;
                }

                var channelTypes = new List<ChannelType>();
                var extraDocsArraySize = extraDocsJsonArray.Size();
                for (var idxExtraDocs = 0; idxExtraDocs < extraDocsArraySize; idxExtraDocs++)
                {
                    var extraDocsJsonObject = extraDocsJsonArray.ParseJsonObject(idxExtraDocs);
                    if (extraDocsJsonObject == null)
                    {
                        continue;
                    }

                    var key = extraDocsJsonObject.ParseString("key");
                    if (!"stores".Equals(key))
                    {
                        continue;
                    }

                    var attributesJsonArray = extraDocsJsonObject.ParseJsonArray("attributes");
                    if (attributesJsonArray == null)
                    {
                        continue;
                    }

                    var attributesArraySize = attributesJsonArray.Size();
                    for (var idxAttributes = 0; idxAttributes < attributesArraySize; idxAttributes++)
                    {
                        var attributesJsonObject = attributesJsonArray.ParseJsonObject(idxAttributes);
                        if (attributesJsonObject == null)
                        {
                            continue;
                        }

                        // A value of zero or less marks the channel as not offered. Example:
                        // attributes [{key:A,value:1},{key:B,value:0}] keep only the channel
                        // described by A.
                        if (attributesJsonObject.ParseInt("value") <= 0)
                        {
                            continue;
                        }

                        var channelType = ConvertChannelTypeFrom(attributesJsonObject.ParseString("key"));
                        if (channelType == ChannelType.Unknown)
                        {
                            continue;
                        }

                        // Keeps each channel once even when several stores docs or attributes list
                        // it, in the order first seen.
                        if (!channelTypes.Contains(channelType))
                        {
                            channelTypes.Add(channelType);
                        }
                    }
                }

                // If the response lists the same id twice, the later entry replaces the earlier one.
                result[id] = channelTypes;
            }

            return result;
        }

        /// <summary>
        /// Release replies nest one level deeper: contents[] each hold apps[], and every app object
        /// carries the id and extra_docs that beta puts directly on the content. The per-app rules
        /// for "stores", value and key are the same as in the beta parser.
        /// </summary>
        private static Dictionary<string, List<ChannelType>> ConvertChannelTypeListMapInReleaseFrom(JsonObject jsonObject)
        {
            var result = new Dictionary<string, List<ChannelType>>();

            var contentsJsonArray = jsonObject.ParseJsonArray("contents");
            if (contentsJsonArray == null)
            {
                return result;
            }

            var contentsArraySize = contentsJsonArray.Size();
            for (var idxContents = 0; idxContents < contentsArraySize; idxContents++)
            {
                var contentsJsonObject = contentsJsonArray.ParseJsonObject(idxContents);
                if (contentsJsonObject == null)
                {
                    continue;
                }

                var appsJsonArray = contentsJsonObject.ParseJsonArray("apps");
                if (appsJsonArray == null)
                {
                    continue;
                }

                var appsArraySize = appsJsonArray.Size();
                for (var idxApps = 0; idxApps < appsArraySize; idxApps++)
                {
                    var appsJsonObject = appsJsonArray.ParseJsonObject(idxApps);
                    if (appsJsonObject == null)
                    {
                        continue;
                    }

                    var id = appsJsonObject.ParseString("id");
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        continue;
                    }

                    // As in the beta parser, an app without extra_docs is left out of the map,
                    // while one without usable attributes maps to an empty list.
                    var extraDocsJsonArray = appsJsonObject.ParseJsonArray("extra_docs");
                    if (extraDocsJsonArray == null)
                    {
                        continue;
                    }

                    var channelTypes = new List<ChannelType>();
                    var extraDocsArraySize = extraDocsJsonArray.Size();
                    for (var idxExtraDocs = 0; idxExtraDocs < extraDocsArraySize; idxExtraDocs++)
                    {
                        var extraDocsJsonObject = extraDocsJsonArray.ParseJsonObject(idxExtraDocs);
                        if (extraDocsJsonObject == null)
                        {
                            continue;
                        }

                        var key = extraDocsJsonObject.ParseString("key");
                        if (!"stores".Equals(key))
                        {
                            continue;
                        }

                        var attributesJsonArray = extraDocsJsonObject.ParseJsonArray("attributes");
                        if (attributesJsonArray == null)
                        {
                            continue;
                        }

                        var attributesArraySize = attributesJsonArray.Size();
                        for (var idxAttributes = 0; idxAttributes < attributesArraySize; idxAttributes++)
                        {
                            var attributesJsonObject = attributesJsonArray.ParseJsonObject(idxAttributes);
                            if (attributesJsonObject == null)
                            {
                                continue;
                            }

                            if (attributesJsonObject.ParseInt("value") <= 0)
                            {
                                continue;
                            }

                            var channelType = ConvertChannelTypeFrom(attributesJsonObject.ParseString("key"));
                            if (channelType == ChannelType.Unknown)
                            {
                                continue;
                            }

                            if (!channelTypes.Contains(channelType))
                            {
                                channelTypes.Add(channelType);
                            }
                        }
                    }

                    // If the same app id appears twice anywhere in the response, the later entry
                    // replaces the earlier one.
                    result[id] = channelTypes;
                }
            }

            return result;
        }

        /// <summary>
        /// Rebuilds a result from cached entries for each requested app. The status is Ok even when
        /// no entry passes the checks, so Ok with an empty ContentList means nothing usable was
        /// cached. A null proxy or an empty id list gives InvalidData.
        /// </summary>
        private static GetContentChannelListResult DoGetContentChannelListFromPreferences(Preferences preferences, AccountProxy accountProxy, Uri uri, List<string> appIdList)
        {
            if (accountProxy == null || appIdList == null || appIdList.Count <= 0)
            {
                return new GetContentChannelListResult
                {
                    Status = ServiceManagerFactory.ResultStatus.InvalidData
                };
            }

            var result = new GetContentChannelListResult
            {
                Status = ServiceManagerFactory.ResultStatus.Ok
            };

            foreach (var appId in appIdList)
            {
                if (string.IsNullOrEmpty(appId))
                {
                    continue;
                }

                // The key is the SHA-1 hex of "accountId_appId_uri". The store step uses the same
                // formula, so reads and writes meet, and a different account or service URI looks
                // up different entries.
                var hashKey = GetChecksumKey(new List<string>
                {
                    accountProxy.GetId(),
                    appId,
                    uri.ToString()
                });
                var data = preferences.ParseString(hashKey + KeySuffixData);
                var dataChecksum = preferences.ParseString(hashKey + KeySuffixChecksum);
                var currentDataChecksum = GetDataChecksum(data);
                // The stored checksum must equal a fresh one over the data, which also mixes in
                // the machine id. Data copied from another machine, or data that no longer matches
                // its checksum, fails here, and that app is skipped with an error log.
                if (!currentDataChecksum.Equals(dataChecksum))
                {
                    Logger.GetInstance(typeof(DefaultContentChannelManager)).Error("Data " + hashKey + " is corrupted. Expected: " + dataChecksum + ", actual: " + currentDataChecksum, "DoGetContentChannelListFromPreferences");
                    continue;
                }

                var jsonObject = JsonFactory.GetInstance().GetJsonObject(data);
                if (jsonObject == null)
                {
                    continue;
                }

                var idInResult = jsonObject.ParseString("id");
                // The id inside the JSON must equal the requested app id, otherwise the entry is
                // skipped.
                if (string.IsNullOrWhiteSpace(idInResult) || !idInResult.Equals(appId))
                {
                    continue;
                }

                var checkedTime = preferences.ParseLong(hashKey + KeySuffixTimestampInMilli);
                // Negative stored times are clamped to zero.
                if (checkedTime < 0)
                {
                    checkedTime = 0;
                }

                result.ContentList.Add(new ContentChannelInfo
                {
                    AppId = appId,
                    ChannelList = ParseCachedChannelListFrom(jsonObject.ParseJsonArray("ch"))
                });
                // Keeps the oldest fetch time among the entries, treating zero or less as unset.
                // Example: times 5000 then 3000 end at 3000; times 0 then 4000 end at 4000,
                // because the first 0 still counts as unset. This oldest time drives the staleness
                // check, so one old entry makes the whole list refresh.
                result.CheckedTimeUtcInMilli = result.CheckedTimeUtcInMilli <= 0 ? checkedTime : Math.Min(result.CheckedTimeUtcInMilli, checkedTime);
            }

            return result;
        }

        /// <summary>
        /// Stages three entries per app without committing them: the fetch time, a JSON string
        /// {"id":appId,"ch":[descriptions]} and its machine-bound checksum. With null data, account
        /// or URI nothing is staged and the preferences come back unchanged, so the caller still
        /// commits.
        /// </summary>
        private static Preferences DoSetContentChannelListToPreferences(Preferences preferences, List<ContentChannelInfo> data, AccountProxy accountProxy, Uri uri, long checkedTime)
        {
            if (data == null || accountProxy == null || uri == null)
            {
                return preferences;
            }

            foreach (var contentChannelInfo in data)
            {
                if (contentChannelInfo == null)
                {
                    continue;
                }

                var appId = contentChannelInfo.AppId;
                // Apps with a blank id or a null channel list are not written. An empty list is
                // written as "ch":[] and read back later as an empty list.
                if (string.IsNullOrWhiteSpace(appId) || contentChannelInfo.ChannelList == null)
                {
                    continue;
                }

                var jsonArrayChannelList = JsonFactory.GetInstance().CreateJsonArray();
                foreach (var channelType in contentChannelInfo.ChannelList)
                {
                    jsonArrayChannelList.Append(channelType.GetDescription());
                }

                var jsonObject = JsonFactory.GetInstance().CreateJsonObject();
                jsonObject.Put("id", appId);
                jsonObject.Put("ch", jsonArrayChannelList);

                var jsonData = jsonObject.ToString();
                var hashKey = GetChecksumKey(new List<string>
                {
                    accountProxy.GetId(),
                    appId,
                    uri.ToString()
                });
                // Every app in one save gets the same checkedTime, which is the moment its reply
                // was parsed.
                preferences.Put(hashKey + KeySuffixTimestampInMilli, checkedTime)
                    .Put(hashKey + KeySuffixData, jsonData)
                    .Put(hashKey + KeySuffixChecksum, GetDataChecksum(jsonData));
            }

            return preferences;
        }

        /// <summary>
        /// Joins the parts with "_" and hashes them with SHA-1 to hex, giving a fixed-length key
        /// whatever the lengths of the id and URI.
        /// </summary>
        private static string GetChecksumKey(IEnumerable<string> data)
        {
            return Sha1.GetInstance().GenerateInHex(string.Join("_", data));
        }

        #region Sync

        /// <summary>
        /// Blocking counterpart of the async cache read; both end in the same decoding routine.
        /// </summary>
        private static GetContentChannelListResult GetContentChannelListFromPreferences(AccountProxy accountProxy, Uri uri, List<string> appIdList)
        {
            var preferences = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label);
            var result = DoGetContentChannelListFromPreferences(preferences, accountProxy, uri, appIdList);
            return result;
        }

        /// <summary>
        /// Blocking counterpart of the async beta fetch, with the same attempt count, token
        /// handling, waits and outcomes. Process runs the request on the calling thread, so
        /// together with the waits a full run of failures holds the thread for about (retryCount +
        /// 1) intervals plus request time.
        /// </summary>
        private static GetContentChannelListResult GetContentChannelListFromUriInBeta(AccountProxy accountProxy, Uri uri, List<string> appIdList)
        {
            if (appIdList == null || appIdList.Count <= 0)
            {
                Logger.GetInstance(typeof(DefaultContentChannelManager)).Error("Invalid app id list", "GetContentChannelListFromUriInBeta");
                return new GetContentChannelListResult
                {
                    Status = ServiceManagerFactory.ResultStatus.InvalidData
                };
            }

            int retryCount = FeatureFactory.Internal.StoreCmsConnectionRetryCount;
            int retryIntervalInSec = FeatureFactory.Internal.StoreCmsConnectionRetryIntervalInSec;
            var content = string.Empty;
            for (var i = retryCount; i >= 0; i--)
            {
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => { return false; }, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new GetContentChannelListResult {Status = ServiceManagerFactory.ResultStatus.InvalidUri};
                }

                var serviceResponse = serviceRequest.SetVerb("POST")
                    .SetBody(GetContentChannelListRequestBodyInBeta(appIdList))
                    .SetAccept("application/json")
                    .SetContentType("application/json")
                    .Process();
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = serviceResponse.Content;

                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }
                }
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetContentChannelListResult {Status = ServiceManagerFactory.ResultStatus.ServerError};
                }

                SpinWait.SpinUntil(() => { return false; }, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            return ParseContentChannelListResultInBetaFrom(appIdList, content);
        }

        /// <summary>
        /// Blocking counterpart of the async release fetch, with the same outcomes as the blocking
        /// beta fetch but the release body and parser.
        /// </summary>
        private static GetContentChannelListResult GetContentChannelListFromUriInRelease(AccountProxy accountProxy, Uri uri, List<string> appIdList)
        {
            if (appIdList == null || appIdList.Count <= 0)
            {
                Logger.GetInstance(typeof(DefaultContentChannelManager)).Error("Invalid app id list", "GetContentChannelListFromUriInRelease");
                return new GetContentChannelListResult
                {
                    Status = ServiceManagerFactory.ResultStatus.InvalidData
                };
            }
            int retryCount = FeatureFactory.Internal.StoreCmsConnectionRetryCount;
            int retryIntervalInSec = FeatureFactory.Internal.StoreCmsConnectionRetryIntervalInSec;
            var content = string.Empty;
            for (var i = retryCount; i >= 0; i--)
            {
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => { return false; }, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new GetContentChannelListResult {Status = ServiceManagerFactory.ResultStatus.InvalidUri};
                }

                var serviceResponse = serviceRequest.SetVerb("POST")
                    .SetBody(GetContentChannelListRequestBodyInRelease(appIdList))
                    .SetAccept("application/json")
                    .SetContentType("application/json")
                    .Process();
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = serviceResponse.Content;

                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }
                }
                if(serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetContentChannelListResult {Status = ServiceManagerFactory.ResultStatus.ServerError};
                }

                SpinWait.SpinUntil(() => { return false; }, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            return ParseContentChannelListResultInReleaseFrom(appIdList, content);
        }

        /// <summary>
        /// Blocking counterpart of GetContentChannelListInBetaAsync. The background refresh still
        /// runs on the thread pool through Task.Run, and the blocking fetch and save run there, so
        /// the caller is not held by them.
        /// </summary>
        private GetContentChannelListResult GetContentChannelListInBeta(ServiceManagerFactory.SyncType syncType, List<string> appIdList)
        {
            var serviceUri = GetContentChannelListServiceUriInBetaWith(_accountProxy);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultContentChannelManager)).Error("Invalid beta content channel list service URI", "GetContentChannelListInBeta");
                return new GetContentChannelListResult
                {
                    Status = ServiceManagerFactory.ResultStatus.InvalidUri
                };
            }

            var result = GetContentChannelListFromPreferences(_accountProxy, serviceUri, appIdList);

            var currentTimeInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow);

            if (syncType == ServiceManagerFactory.SyncType.FromCache)
            {
                if (result.CheckedTimeUtcInMilli + GetValidTimeInMilli() < currentTimeInMilli || currentTimeInMilli < result.CheckedTimeUtcInMilli)
                {
                    Task.Run(() =>
                    {
                        var res = GetContentChannelListFromUriInBeta(_accountProxy, serviceUri, appIdList);
                        if (res.Status != ServiceManagerFactory.ResultStatus.Ok)
                        {
                            return;
                        }

                        if (!SetContentChannelListToPreferences(_accountProxy, res.ContentList, serviceUri, res.CheckedTimeUtcInMilli))
                        {
                            Logger.GetInstance(typeof(DefaultContentChannelManager)).Error("Can not save content channel list", "GetContentChannelListInBeta");
                        }
                    });
                }
                return result;
            }

            result = GetContentChannelListFromUriInBeta(_accountProxy, serviceUri, appIdList);
            if (result.Status != ServiceManagerFactory.ResultStatus.Ok)
            {
                return result;
            }

            if (!SetContentChannelListToPreferences(_accountProxy, result.ContentList, serviceUri, result.CheckedTimeUtcInMilli))
            {
                Logger.GetInstance(typeof(DefaultContentChannelManager)).Error("Can not save content channel list", "GetContentChannelListInBeta");
            }

            return result;
        }

        /// <summary>
        /// Same flow as the blocking beta variant; here the current time is read only inside the
        /// FromCache branch, which is the only place it is used.
        /// </summary>
        private GetContentChannelListResult GetContentChannelListInRelease(ServiceManagerFactory.SyncType syncType, List<string> appIdList)
        {
            var serviceUri = GetContentChannelListServiceUriInReleaseWith(_accountProxy);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultContentChannelManager)).Error("Invalid release content channel list service URI", "GetContentChannelListInRelease");
                return new GetContentChannelListResult
                {
                    Status = ServiceManagerFactory.ResultStatus.InvalidUri
                };
            }

            var result = GetContentChannelListFromPreferences(_accountProxy, serviceUri, appIdList);
            if (syncType == ServiceManagerFactory.SyncType.FromCache)
            {
                var currentTimeInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow);
                if (result.CheckedTimeUtcInMilli + GetValidTimeInMilli() < currentTimeInMilli || currentTimeInMilli < result.CheckedTimeUtcInMilli)
                {
                    Task.Run(() =>
                    {
                        var res = GetContentChannelListFromUriInRelease(_accountProxy, serviceUri, appIdList);
                        if (res.Status != ServiceManagerFactory.ResultStatus.Ok)
                        {
                            return;
                        }

                        if (!SetContentChannelListToPreferences(_accountProxy, res.ContentList, serviceUri, res.CheckedTimeUtcInMilli))
                        {
                            Logger.GetInstance(typeof(DefaultContentChannelManager)).Error("Can not save content channel list", "GetContentChannelListInRelease");
                        }
                    });
                }
                return result;
            }

            result = GetContentChannelListFromUriInRelease(_accountProxy, serviceUri, appIdList);
            if (result.Status != ServiceManagerFactory.ResultStatus.Ok)
            {
                return result;
            }

            if (!SetContentChannelListToPreferences(_accountProxy, result.ContentList, serviceUri, result.CheckedTimeUtcInMilli))
            {
                Logger.GetInstance(typeof(DefaultContentChannelManager)).Error("Can not save content channel list", "GetContentChannelListInRelease");
            }

            return result;
        }

        /// <summary>
        /// Blocking version of the beta URI lookup, with the same null handling for missing
        /// settings.
        /// </summary>
        private static Uri GetContentChannelListServiceUriInBetaWith(AccountProxy accountProxy)
        {
            var countrySettingManager = CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager();
            var countrySettings = countrySettingManager.GetCountrySettings();
            var uriBase = countrySettings?.GetServiceBaseUri("cms")?.ToString();

            return FeatureFactory.Internal.GetStoreCmsBetaContentServiceUriWith(uriBase);
        }

        /// <summary>
        /// Blocking version of the release URI lookup, with the same null handling for missing
        /// settings.
        /// </summary>
        private static Uri GetContentChannelListServiceUriInReleaseWith(AccountProxy accountProxy)
        {
            var countrySettingManager = CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager();
            var countrySettings = countrySettingManager.GetCountrySettings();
            var uriBase = countrySettings?.GetServiceBaseUri("cms")?.ToString();

            return FeatureFactory.Internal.GetStoreCmsReleaseContentServiceUriWith(uriBase);
        }

        /// <summary>
        /// Produces {"app_ids":[...],"content_genus":"all"} with blank ids dropped. A null list
        /// gives an empty app_ids array, though the fetch methods already reject a null or empty
        /// list.
        /// </summary>
        private static string GetContentChannelListRequestBodyInBeta(List<string> appIdList)
        {
            var appIdJsonArray = JsonFactory.GetInstance().CreateJsonArray();
            if (appIdList != null)
            {
                foreach (var appId in appIdList)
                {
                    if (string.IsNullOrWhiteSpace(appId))
                    {
                        continue;
                    }
                    appIdJsonArray.Append(appId);
                }
            }

            var jsonObject = JsonFactory.GetInstance().CreateJsonObject();
            jsonObject.Put("app_ids", appIdJsonArray);
            jsonObject.Put("content_genus", "all");

            return jsonObject.ToString();
        }

        private static string GetContentChannelListRequestBodyInRelease(List<string> appIdList)
        {
            var appIdJsonArray = JsonFactory.GetInstance().CreateJsonArray();
            if (appIdList != null)
            {
                foreach (var appId in appIdList)
                {
                    if (string.IsNullOrWhiteSpace(appId))
                    {
                        continue;
                    }
                    appIdJsonArray.Append(appId);
                }
            }

            // The release body also names "extra_docs" under sources_to_include; the release
            // parser reads app channels only from extra_docs blocks.
            var sourcesToIncludeJsonArray = JsonFactory.GetInstance().CreateJsonArray().Append("extra_docs");

            var jsonObject = JsonFactory.GetInstance().CreateJsonObject();
            jsonObject.Put("app_ids", appIdJsonArray);
            jsonObject.Put("content_genus", "all");
            jsonObject.Put("sources_to_include", sourcesToIncludeJsonArray);

            return jsonObject.ToString();
        }

        /// <summary>
        /// Prefixes the data with the machine id and "_" before hashing, so a checksum written on
        /// one machine fails the check on another. A null data string is concatenated as empty.
        /// </summary>
        private static string GetDataChecksum(string data)
        {
            return Sha1.GetInstance().GenerateInHex(Braribex.Vita.Core.Runtime.Platform.GetMachineId() + "_" + data);
        }

        /// <summary>
        /// The config key, when set, overrides the feature default. The value is how many
        /// milliseconds a cached list counts as fresh.
        /// </summary>
        private static int GetValidTimeInMilli()
        {
            return Config.GetInstance().GetInt("BraribexTellemexPlatformStoreCmsValidTimeInMilli", FeatureFactory.Internal.StoreCmsValidTimeInMilli);
        }

        /// <summary>
        /// Blocking entry point, with the same branch rule as the async one: a blank branch selects
        /// release and any other branch selects beta.
        /// </summary>
        protected override GetContentChannelListResult OnGetContentChannelList(ServiceManagerFactory.SyncType syncType, List<string> appIdList, string branch)
        {
            return string.IsNullOrWhiteSpace(branch)
                ? GetContentChannelListInRelease(syncType, appIdList)
                : GetContentChannelListInBeta(syncType, appIdList);
        }

        /// <summary>
        /// Sets the account on the shared proxy. Because the account id feeds the cache key, later
        /// calls read and write different entries. Returns this so calls can be chained.
        /// </summary>
        protected override ContentChannelManager OnSetAccount(Account account)
        {
            _accountProxy.SetAccount(account);
            return this;
        }

        /// <summary>
        /// Sets a fallback id and token on the shared proxy instead of a full account; the id given
        /// here can change which cache entries later calls use.
        /// </summary>
        protected override ContentChannelManager OnSetAccount(string accountId, string accountToken)
        {
            _accountProxy.SetFallbackAccountId(accountId).SetFallbackAccessToken(accountToken);
            return this;
        }

        /// <summary>
        /// Turns the cached "ch" array back into channel types, skipping blank strings and strings
        /// that match no description. A null array gives an empty list. Order is kept as stored,
        /// and duplicates are not removed here.
        /// </summary>
        private static List<ChannelType> ParseCachedChannelListFrom(JsonArray jsonArray)
        {
            if (jsonArray == null)
            {
                return new List<ChannelType>();
            }

            var result = new List<ChannelType>();
            var jsonArraySize = jsonArray.Size();
            for (int jsonArrayIndex = 0; jsonArrayIndex < jsonArraySize; jsonArrayIndex++)
            {
                var content = jsonArray.ParseString(jsonArrayIndex);
                if (string.IsNullOrWhiteSpace(content))
                {
                    continue;
                }

                var channelType = ConvertChannelTypeFrom(content);
                if (channelType == ChannelType.Unknown)
                {
                    continue;
                }

                result.Add(channelType);
            }
            return result;
        }

        /// <summary>
        /// Requires a non-empty id list and a non-blank body that parses as a JSON object;
        /// otherwise it returns InvalidData or InvalidResponse. On success the result is stamped
        /// with the current UTC time and gets one ContentChannelInfo per non-blank requested id, in
        /// request order, including ids the reply did not mention.
        /// </summary>
        private static GetContentChannelListResult ParseContentChannelListResultInBetaFrom(List<string> appIdList, string content)
        {
            if (appIdList == null || appIdList.Count <= 0)
            {
                return new GetContentChannelListResult
                {
                    Status = ServiceManagerFactory.ResultStatus.InvalidData
                };
            }

            if (string.IsNullOrWhiteSpace(content))
            {
                return new GetContentChannelListResult
                {
                    Status = ServiceManagerFactory.ResultStatus.InvalidResponse
                };
            }

            var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);
            if (jsonObject == null)
            {
                return new GetContentChannelListResult
                {
                    Status = ServiceManagerFactory.ResultStatus.InvalidResponse
                };
            }

            var result = new GetContentChannelListResult
            {
                CheckedTimeUtcInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow),
                Status = ServiceManagerFactory.ResultStatus.Ok
            };

            var channelTypes = ConvertChannelTypeListMapInBetaFrom(jsonObject);
            foreach (var appId in appIdList)
            {
                if (string.IsNullOrWhiteSpace(appId))
                {
                    continue;
                }

                var res = new ContentChannelInfo {AppId = appId};
                // Ids missing from the map keep whatever ChannelList a new ContentChannelInfo
                // starts with; if that is null, the store step skips them and they are not cached.
                if (channelTypes.ContainsKey(appId))
                {
                    res.ChannelList = channelTypes[appId] ?? new List<ChannelType>();
                }
                result.ContentList.Add(res);
            }

            return result;
        }

        /// <summary>
        /// Same checks, timestamp and per-id assembly as the beta parser, using the release
        /// response map.
        /// </summary>
        private static GetContentChannelListResult ParseContentChannelListResultInReleaseFrom(List<string> appIdList, string content)
        {
            if (appIdList == null || appIdList.Count <= 0)
            {
                return new GetContentChannelListResult
                {
                    Status = ServiceManagerFactory.ResultStatus.InvalidData
                };
            }

            if (string.IsNullOrWhiteSpace(content))
            {
                return new GetContentChannelListResult
                {
                    Status = ServiceManagerFactory.ResultStatus.InvalidResponse
                };
            }

            var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);
            if (jsonObject == null)
            {
                return new GetContentChannelListResult
                {
                    Status = ServiceManagerFactory.ResultStatus.InvalidResponse
                };
            }

            var result = new GetContentChannelListResult
            {
                CheckedTimeUtcInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow),
                Status = ServiceManagerFactory.ResultStatus.Ok
            };

            var channelTypes = ConvertChannelTypeListMapInReleaseFrom(jsonObject);
            foreach (var appId in appIdList)
            {
                if (string.IsNullOrWhiteSpace(appId))
                {
                    continue;
                }

                var res = new ContentChannelInfo {AppId = appId};
                // The same rule for ids missing from the map applies as in the beta parser.
                if (channelTypes.ContainsKey(appId))
                {
                    res.ChannelList = channelTypes[appId] ?? new List<ChannelType>();
                }
                result.ContentList.Add(res);
            }

            return result;
        }

        /// <summary>
        /// Blocking version of the save: it loads, stages and commits, and returns Commit's result,
        /// or false when staging returns null.
        /// </summary>
        private static bool SetContentChannelListToPreferences(AccountProxy accountProxy, List<ContentChannelInfo> data, Uri uri, long checkedTime)
        {
            var preferences = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label);
            var resultPreferences = DoSetContentChannelListToPreferences(preferences, data, accountProxy, uri, checkedTime);
            if (resultPreferences == null)
            {
                return false;
            }

            return resultPreferences.Commit();
        }

        #endregion Sync
    }
}
