/*
 * Gathers the content licences of one account from two web services, a release apps list and a
 * beta apps list, and keeps a copy of each app's entry in a preferences store. The factory creates
 * a manager and binds it to either an Account object or an id/token pair. The manager's load entry
 * points have sync and async forms that mirror each other. Each calls the release loader and then
 * the beta loader and joins their lists. Each loader first rebuilds entries from the store, then
 * may fetch from the service with retries, replace its list with the response and write the
 * entries back. Each stored app has three keys, and a checksum that mixes in the machine id lets
 * reads spot altered data.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Crypto;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Preference;
using Braribex.Vita.Core.Runtime;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Preference;
using Braribex.Tellemex.Platform.Util;
using Convert = Braribex.Vita.Core.Util.Convert;

namespace Braribex.Tellemex.Platform.Store
{
	/// <summary>
	/// Creates DefaultContentLicensingManager instances bound to the identity that the base factory
	/// holds.
	/// </summary>
	[Obsolete("This class is obsoleted.")]
	internal class DefaultContentLicensingManagerFactory : ContentLicensingManagerFactory
	{
		/// <summary>
		/// Builds ContentLicensingInfo lists from a preferences cache and from the release and beta
		/// services, and writes each fresh result back to the cache.
		/// </summary>
		[Obsolete("This class is obsoleted.")]
		public class DefaultContentLicensingManager : ContentLicensingManager
		{
			/// <summary>
			/// Path added to the beta base URI; DoGetBetaContentServiceUriWith writes the same text
			/// inline.
			/// </summary>
			private const string CmsUserUriPath = "/api/cms-user/v1/user/apps";

			/// <summary>
			/// The three key suffixes form the stored keys: the SHA-1 prefix from GetChecksumKey
			/// plus one suffix each for the checksum, the JSON data and the check time.
			/// </summary>
			private const string KeySuffixChecksum = "_ckm";

			private const string KeySuffixData = "_data";

			private const string KeySuffixTimestampInMilli = "_tms";

			/// <summary>
			/// Name of the preferences store that both the read path and the write path load.
			/// </summary>
			private const string Label = "content_licensing";

			/// <summary>
			/// The LocalCacheJsonKey names are the fields of the JSON record stored under the data
			/// key for each app.
			/// </summary>
			private const string LocalCacheJsonKeyAppBranch = "appBranch";

			private const string LocalCacheJsonKeyAppId = "appId";

			private const string LocalCacheJsonKeyAppParent = "appParent";

			private const string LocalCacheJsonKeyCreatedTime = "createdTime";

			private const string LocalCacheJsonKeyExpiryTime = "expiryTime";

			private const string LocalCacheJsonKeyLicensing = "licensing";

			private const string LocalCacheJsonKeyOwnershipEndTime = "ownershipEndTime";

			/// <summary>
			/// Field names read from each element of the beta service's "apps" array.
			/// </summary>
			private const string ResponseJsonKeyBetaAppId = "app_id";

			private const string ResponseJsonKeyBetaUpdateTime = "update_time";

			/// <summary>
			/// Field names read from each element of the release service's top-level JSON array.
			/// </summary>
			private const string ResponseJsonKeyReleaseAppId = "appId";

			private const string ResponseJsonKeyReleaseCreatedDate = "createdDate";

			private const string ResponseJsonKeyReleaseExpireDate = "expireDate";

			private const string ResponseJsonKeyReleaseOwnershipEndDate = "ownershipEndDate";

			private const string ResponseJsonKeyReleaseParentId = "parentId";

			/// <summary>
			/// Release path with its query string; the whole text is appended to the base URI
			/// unchanged.
			/// </summary>
			private const string UserAppsUriPath = "/api/userapps/v1/u/appidlist?dlcOption=1&includeExpired=true";

			/// <summary>
			/// Created in the constructor and bound later by OnSetAccount. Supplies the account id
			/// that keys the cache, the token checks and the service requests.
			/// </summary>
			private readonly AccountProxy _accountProxy;

			/// <summary>
			/// Reads the country settings asynchronously and hands them to
			/// DoGetBetaContentServiceUriWith.
			/// </summary>
			private static async Task<Uri> GetBetaContentServiceUriWithAsync(AccountProxy accountProxy)
			{
				return DoGetBetaContentServiceUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(continueOnCapturedContext: false));
			}

			/// <summary>
			/// Uses the beta retry settings; the beta body is parsed as a JSON object whose "apps"
			/// array the loader reads.
			/// </summary>
			private static async Task<JsonObject> GetContentLicensingDataFromBetaUriAsync(AccountProxy accountProxy, Uri uri)
			{
				JsonFactory instance = JsonFactory.GetInstance();
				string content = await GetContentLicensingDataFromUriAsync(accountProxy, uri, GetCmsUserConnectionRetryCount(), GetCmsUserConnectionRetryIntervalInSec()).ConfigureAwait(continueOnCapturedContext: false);
				return instance.GetJsonObject(content);
			}

			/// <summary>
			/// Uses the release retry settings; the release body is parsed as a JSON array.
			/// </summary>
			private static async Task<JsonArray> GetContentLicensingDataFromReleaseUriAsync(AccountProxy accountProxy, Uri uri)
			{
				JsonFactory instance = JsonFactory.GetInstance();
				string content = await GetContentLicensingDataFromUriAsync(accountProxy, uri, GetUserAppsConnectionRetryCount(), GetUserAppsConnectionRetryIntervalInSec()).ConfigureAwait(continueOnCapturedContext: false);
				return instance.GetJsonArray(content);
			}

			/// <summary>
			/// Returns the body of the first OK response that is not blank. If no attempt succeeds
			/// it returns whatever content holds, which is the empty string unless a blank OK body
			/// was seen. It returns null at once on a negative argument or a null request.
			/// </summary>
			private static async Task<string> GetContentLicensingDataFromUriAsync(AccountProxy accountProxy, Uri uri, int retryCount, int retryIntervalInSec)
			{
				if (retryCount < 0 || retryIntervalInSec < 0)
				{
					return null;
				}
				// Starting at the empty string makes exhausted retries return "" rather than null.
				string content = string.Empty;
				// Runs retryCount + 1 times. For example retryCount 2 gives attempts at i = 2, 1
				// and 0. A failed token check also uses up an attempt.
				for (int i = retryCount; i >= 0; i--)
				{
					// On a failed token check this method asks for a refresh, waits one interval
					// and moves on to the next attempt without sending a request.
					if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(continueOnCapturedContext: false))
					{
						accountProxy.RequestTokenRefresh();
						// The condition is always false, so this blocks the thread for the whole
						// interval; an interval of 0 returns at once.
						SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
					}
					else
					{
						ServiceRequest serviceRequest = accountProxy.GetServiceRequest(uri);
						// With no request object there is nothing to retry, so the method stops at
						// once.
						if (serviceRequest == null)
						{
							return null;
						}
						ServiceResponse serviceResponse = await serviceRequest.ProcessAsync().ConfigureAwait(continueOnCapturedContext: false);
						// A non-OK status leaves content as it was, so the next check sees it
						// still blank and the loop waits and tries again.
						if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
						{
							content = serviceResponse.Content;
						}
						if (!string.IsNullOrWhiteSpace(content))
						{
							break;
						}
						SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
					}
				}
				return content;
			}

			/// <summary>
			/// Loads the store asynchronously; the filtering and checksum checks happen in
			/// DoGetContentLicensingMapFromPreferences.
			/// </summary>
			private static async Task<Dictionary<string, KeyValuePair<long, JsonObject>>> GetContentLicensingMapFromPreferencesAsync(string accountId, string url)
			{
				return DoGetContentLicensingMapFromPreferences(await Vita.Core.Preference.PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync("content_licensing").ConfigureAwait(continueOnCapturedContext: false), accountId, url);
			}

			/// <summary>
			/// Async form of the release URI lookup; both forms share
			/// DoGetReleaseContentServiceUriWith.
			/// </summary>
			private static async Task<Uri> GetReleaseContentServiceUriWithAsync(AccountProxy accountProxy)
			{
				return DoGetReleaseContentServiceUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(continueOnCapturedContext: false));
			}

			/// <summary>
			/// Beta loader. It first builds the list from cached entries for this account and URL.
			/// It returns that list for UseCache, or when the fetch or the "apps" array is missing.
			/// Otherwise it rebuilds the list from the response and writes it to the store.
			/// </summary>
			private async Task<List<ContentLicensingInfo>> LoadBetaContentLicensingListAsync(SyncType syncType)
			{
				List<ContentLicensingInfo> list = new List<ContentLicensingInfo>();
				string accountId = _accountProxy.GetId();
				Uri serviceUri = await GetBetaContentServiceUriWithAsync(_accountProxy).ConfigureAwait(continueOnCapturedContext: false);
				if (serviceUri == null)
				{
					return list;
				}
				// The map keys are app ids, and each value pairs the stored check time with the
				// cached JSON record.
				Dictionary<string, KeyValuePair<long, JsonObject>> dictionary = await GetContentLicensingMapFromPreferencesAsync(accountId, serviceUri.ToString()).ConfigureAwait(continueOnCapturedContext: false);
				foreach (string key in dictionary.Keys)
				{
					if (string.IsNullOrWhiteSpace(key))
					{
						continue;
					}
					long key2 = dictionary[key].Key;
					JsonObject value = dictionary[key].Value;
					// The map clamps negative timestamps to 0, so entries with a zero or negative
					// check time are dropped here as well.
					if (key2 <= 0 || value == null)
					{
						continue;
					}
					ContentLicensingInfo contentLicensingInfo = new ContentLicensingInfo
					{
						AppId = key,
						CreatedTimeUtcInMilli = value.ParseLong("createdTime"),
						Licensing = ConvertFrom(value.ParseString("licensing"))
					};
					// A blank stored branch leaves AppBranch at the default of
					// ContentLicensingInfo.
					string text = value.ParseString("appBranch");
					if (!string.IsNullOrWhiteSpace(text))
					{
						contentLicensingInfo.AppBranch = text;
					}
					// Only recurring entries carry times. Ownership end is never before expiry:
					// stored ownership 1000 with expiry 2000 gives 2000.
					if (contentLicensingInfo.Licensing == LicensingType.RecurringSubscriptionUser)
					{
						contentLicensingInfo.ExpiryTimeUtcInMilli = value.ParseLong("expiryTime");
						contentLicensingInfo.OwnershipEndTimeUtcInMilli = Math.Max(value.ParseLong("ownershipEndTime"), contentLicensingInfo.ExpiryTimeUtcInMilli);
					}
					list.Add(contentLicensingInfo);
				}
				// UseCache answers from the store alone, with no network call.
				if (syncType == SyncType.UseCache)
				{
					return list;
				}
				// A null result means no usable response, so the cached list built above is
				// returned unchanged.
				JsonObject contentLicensingDataFromBetaUriAsync = await GetContentLicensingDataFromBetaUriAsync(_accountProxy, serviceUri).ConfigureAwait(continueOnCapturedContext: false);
				if (contentLicensingDataFromBetaUriAsync == null)
				{
					return list;
				}
				JsonArray jsonArray = contentLicensingDataFromBetaUriAsync.ParseJsonArray("apps");
				if (jsonArray == null)
				{
					return list;
				}
				// Once "apps" parses, the cached list is thrown away. The result holds only
				// response entries, even if none of them is valid.
				list = new List<ContentLicensingInfo>();
				// One check time is shared by every entry written in this refresh.
				long num = Convert.ToTimestampInMilli(DateTime.UtcNow);
				List<JsonObject> list2 = new List<JsonObject>();
				int num2 = jsonArray.Size();
				for (int i = 0; i < num2; i++)
				{
					JsonObject jsonObject = jsonArray.ParseJsonObject(i);
					if (jsonObject == null)
					{
						continue;
					}
					string text2 = jsonObject.ParseString("app_id");
					if (!string.IsNullOrWhiteSpace(text2))
					{
						// The service's update_time becomes CreatedTimeUtcInMilli; entries with a
						// negative value are left out of both the result and the store.
						long num3 = jsonObject.ParseLong("update_time");
						if (num3 >= 0)
						{
							ContentLicensingInfo contentLicensingInfo2 = new ContentLicensingInfo
							{
								AppId = text2,
								AppBranch = "beta",
								CreatedTimeUtcInMilli = num3
							};
							// The cache record mirrors the info object. Licensing is stored as the
							// enum description so that ConvertFrom can map it back on a later
							// load.
							JsonObject jsonObject2 = JsonFactory.GetInstance().CreateJsonObject().Put("appId", contentLicensingInfo2.AppId)
								.Put("appBranch", contentLicensingInfo2.AppBranch)
								.Put("createdTime", contentLicensingInfo2.CreatedTimeUtcInMilli);
							contentLicensingInfo2.Licensing = LicensingType.BetaTestingUser;
							jsonObject2.Put("licensing", Braribex.Vita.Core.Util.EnumExtension.GetDescription<LicensingType>(LicensingType.BetaTestingUser));
							list.Add(contentLicensingInfo2);
							list2.Add(jsonObject2);
						}
					}
				}
				// A failed write is only logged; the freshly fetched list is still returned.
				if (!await SetContentLicensingListToPreferencesAsync(accountId, list2, serviceUri.ToString(), num).ConfigureAwait(continueOnCapturedContext: false))
				{
					Logger.GetInstance(typeof(DefaultContentLicensingManager)).Error("Can not save beta content licensing info in async", "LoadBetaContentLicensingListAsync");
				}
				return list;
			}

			/// <summary>
			/// Release loader. It follows the beta loader's order of steps, but reads a top-level
			/// array and takes licensing and parent from each element.
			/// </summary>
			private async Task<List<ContentLicensingInfo>> LoadReleaseContentLicensingListAsync(SyncType syncType)
			{
				List<ContentLicensingInfo> list = new List<ContentLicensingInfo>();
				string accountId = _accountProxy.GetId();
				Uri serviceUri = await GetReleaseContentServiceUriWithAsync(_accountProxy).ConfigureAwait(continueOnCapturedContext: false);
				if (serviceUri == null)
				{
					return list;
				}
				Dictionary<string, KeyValuePair<long, JsonObject>> dictionary = await GetContentLicensingMapFromPreferencesAsync(accountId, serviceUri.ToString()).ConfigureAwait(continueOnCapturedContext: false);
				foreach (string key in dictionary.Keys)
				{
					if (string.IsNullOrWhiteSpace(key))
					{
						continue;
					}
					long key2 = dictionary[key].Key;
					JsonObject value = dictionary[key].Value;
					if (key2 <= 0 || value == null)
					{
						continue;
					}
					// Release cache records carry appParent but no branch, while beta records
					// carry a branch but no parent.
					ContentLicensingInfo contentLicensingInfo = new ContentLicensingInfo
					{
						AppId = key,
						AppParent = value.ParseString("appParent"),
						CreatedTimeUtcInMilli = value.ParseLong("createdTime"),
						Licensing = ConvertFrom(value.ParseString("licensing"))
					};
					if (contentLicensingInfo.Licensing == LicensingType.RecurringSubscriptionUser)
					{
						contentLicensingInfo.ExpiryTimeUtcInMilli = value.ParseLong("expiryTime");
						contentLicensingInfo.OwnershipEndTimeUtcInMilli = Math.Max(value.ParseLong("ownershipEndTime"), contentLicensingInfo.ExpiryTimeUtcInMilli);
					}
					list.Add(contentLicensingInfo);
				}
				// With UseCache the release service is never contacted.
				if (syncType == SyncType.UseCache)
				{
					return list;
				}
				// A null array keeps the cached list. Any parsed array, even an empty one,
				// replaces it.
				JsonArray releaseDataFromUriAsync = await GetContentLicensingDataFromReleaseUriAsync(_accountProxy, serviceUri).ConfigureAwait(continueOnCapturedContext: false);
				if (releaseDataFromUriAsync == null)
				{
					return list;
				}
				list = new List<ContentLicensingInfo>();
				long num = Convert.ToTimestampInMilli(DateTime.UtcNow);
				List<JsonObject> list2 = new List<JsonObject>();
				int num2 = releaseDataFromUriAsync.Size();
				for (int i = 0; i < num2; i++)
				{
					JsonObject jsonObject = releaseDataFromUriAsync.ParseJsonObject(i);
					if (jsonObject == null)
					{
						continue;
					}
					string text = jsonObject.ParseString("appId");
					if (!string.IsNullOrWhiteSpace(text))
					{
						long num3 = jsonObject.ParseLong("createdDate");
						if (num3 >= 0)
						{
							ContentLicensingInfo contentLicensingInfo2 = new ContentLicensingInfo
							{
								AppId = text,
								CreatedTimeUtcInMilli = num3
							};
							JsonObject jsonObject2 = JsonFactory.GetInstance().CreateJsonObject().Put("appId", contentLicensingInfo2.AppId)
								.Put("createdTime", contentLicensingInfo2.CreatedTimeUtcInMilli);
							// The presence of expireDate picks the licence type. expireDate 5000
							// with ownershipEndDate 4000 gives recurring with expiry 5000 and
							// ownership 5000. Without expireDate the type is one-time and no times
							// are stored.
							if (jsonObject.HasKey("expireDate"))
							{
								contentLicensingInfo2.ExpiryTimeUtcInMilli = jsonObject.ParseLong("expireDate");
								contentLicensingInfo2.OwnershipEndTimeUtcInMilli = Math.Max(jsonObject.ParseLong("ownershipEndDate"), contentLicensingInfo2.ExpiryTimeUtcInMilli);
								contentLicensingInfo2.Licensing = LicensingType.RecurringSubscriptionUser;
								jsonObject2.Put("expiryTime", contentLicensingInfo2.ExpiryTimeUtcInMilli).Put("ownershipEndTime", contentLicensingInfo2.OwnershipEndTimeUtcInMilli).Put("licensing", Braribex.Vita.Core.Util.EnumExtension.GetDescription<LicensingType>(LicensingType.RecurringSubscriptionUser));
							}
							else
							{
								contentLicensingInfo2.Licensing = LicensingType.OneTimePurchaseUser;
								jsonObject2.Put("licensing", Braribex.Vita.Core.Util.EnumExtension.GetDescription<LicensingType>(LicensingType.OneTimePurchaseUser));
							}
							// parentId is copied only when the key exists, so one-time and
							// recurring entries can both lack a parent.
							if (jsonObject.HasKey("parentId"))
							{
								contentLicensingInfo2.AppParent = jsonObject.ParseString("parentId");
								jsonObject2.Put("appParent", contentLicensingInfo2.AppParent);
							}
							list.Add(contentLicensingInfo2);
							list2.Add(jsonObject2);
						}
					}
				}
				if (!await SetContentLicensingListToPreferencesAsync(accountId, list2, serviceUri.ToString(), num).ConfigureAwait(continueOnCapturedContext: false))
				{
					Logger.GetInstance(typeof(DefaultContentLicensingManager)).Error("Can not save release content licensing info in async", "LoadReleaseContentLicensingListAsync");
				}
				return list;
			}

			/// <summary>
			/// Runs the release loader and then the beta loader one after the other. Release
			/// entries come first. Each loader reads and writes the store on its own.
			/// </summary>
			protected override async Task<List<ContentLicensingInfo>> OnLoadContentLicensingListAsync(SyncType syncType)
			{
				List<ContentLicensingInfo> list = await LoadReleaseContentLicensingListAsync(syncType).ConfigureAwait(continueOnCapturedContext: false);
				List<ContentLicensingInfo> list2 = await LoadBetaContentLicensingListAsync(syncType).ConfigureAwait(continueOnCapturedContext: false);
				list.AddRange(list2);
				return list;
			}

			/// <summary>
			/// Returns false and writes nothing for a blank account id or a null list. An empty
			/// list commits the store unchanged.
			/// </summary>
			private static async Task<bool> SetContentLicensingListToPreferencesAsync(string accountId, List<JsonObject> data, string url, long checkedTime)
			{
				if (string.IsNullOrWhiteSpace(accountId) || data == null)
				{
					return false;
				}
				// Loads the named store, adds the entries and commits. The result is the commit
				// result.
				Vita.Core.Preference.Preferences preferences = DoSetContentLicensingListToPreferences(await Vita.Core.Preference.PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync("content_licensing").ConfigureAwait(continueOnCapturedContext: false), data, accountId, url, checkedTime);
				if (preferences == null)
				{
					return false;
				}
				return await preferences.CommitAsync().ConfigureAwait(continueOnCapturedContext: false);
			}

			/// <summary>
			/// The proxy has no account until OnSetAccount runs, which the factory does right after
			/// construction.
			/// </summary>
			public DefaultContentLicensingManager()
			{
				_accountProxy = new AccountProxy();
			}

			/// <summary>
			/// Maps a stored description back to LicensingType by exact, case-sensitive string
			/// match. A blank or unmatched value gives Unknown, and the loaders still add such
			/// entries.
			/// </summary>
			private static LicensingType ConvertFrom(string type)
			{
				if (string.IsNullOrWhiteSpace(type))
				{
					return LicensingType.Unknown;
				}
				if (Braribex.Vita.Core.Util.EnumExtension.GetDescription(LicensingType.OneTimePurchaseUser).Equals(type))
				{
					return LicensingType.OneTimePurchaseUser;
				}
				if (Braribex.Vita.Core.Util.EnumExtension.GetDescription(LicensingType.RecurringSubscriptionUser).Equals(type))
				{
					return LicensingType.RecurringSubscriptionUser;
				}
				if (Braribex.Vita.Core.Util.EnumExtension.GetDescription(LicensingType.BetaTestingUser).Equals(type))
				{
					return LicensingType.BetaTestingUser;
				}
				return LicensingType.Unknown;
			}

			/// <summary>
			/// Base URI order: config key first, with the country's "cms" service base as its
			/// default, then the internal FeatureFactory value if both are blank. Trailing slashes
			/// are trimmed so that a base such as "host/" and a base "host" both get exactly one
			/// slash before the path.
			/// </summary>
			private static Uri DoGetBetaContentServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
			{
				string text = Vita.Core.Config.Config.GetInstance().Get("BraribexTellemexPlatformStoreCmsUserBaseUri", countrySettings?.GetServiceBaseUri("cms")?.ToString());
				if (string.IsNullOrWhiteSpace(text))
				{
					text = Braribex.Tellemex.Platform.Util.FeatureFactory.Internal.StoreCmsUserBaseUri;
				}
				return new Uri(text.TrimEnd('/') + "/api/cms-user/v1/user/apps");
			}

			/// <summary>
			/// Rebuilds app entries from the store. It scans every key ending in "_tms" and pairs
			/// it with the "_data" and "_ckm" keys that share its prefix. It keeps only records
			/// whose prefix matches GetChecksumKey for this account, app id and URL, so other
			/// accounts and other service URLs are ignored. A null account or store gives an empty
			/// map.
			/// </summary>
			private static Dictionary<string, KeyValuePair<long, JsonObject>> DoGetContentLicensingMapFromPreferences(Vita.Core.Preference.Preferences preferences, string accountId, string url)
			{
				Dictionary<string, KeyValuePair<long, JsonObject>> dictionary = new Dictionary<string, KeyValuePair<long, JsonObject>>();
				if (string.IsNullOrWhiteSpace(accountId) || preferences == null)
				{
					return dictionary;
				}
				foreach (string item in preferences.AllKeys())
				{
					if (string.IsNullOrEmpty(item) || !item.EndsWith("_tms"))
					{
						continue;
					}
					// A negative stored time is clamped to 0, which the loaders then treat as
					// invalid.
					long num = preferences.ParseLong(item);
					if (num < 0)
					{
						num = 0L;
					}
					// Removes the suffix to get the shared prefix, for example "abc_tms" becomes
					// "abc".
					string text = item.Substring(0, item.Length - "_tms".Length);
					string text2 = text + "_data";
					string text3 = preferences.ParseString(text2);
					JsonObject jsonObject = JsonFactory.GetInstance().GetJsonObject(text3);
					if (jsonObject == null)
					{
						continue;
					}
					string text4 = jsonObject.ParseString("appId");
					// Checks that the key was written for this account, app and URL by recomputing
					// its hash from the record's own appId.
					if (string.IsNullOrWhiteSpace(text4) || !text2.Equals(GetChecksumKey(accountId, text4, url) + "_data"))
					{
						continue;
					}
					string value = preferences.ParseString(text + "_ckm");
					// The checksum is recomputed over the exact stored string plus the machine id.
					// Edited data, or data copied from another machine, fails the check and is
					// logged and skipped.
					string dataChecksum = GetDataChecksum(text3);
					if (!dataChecksum.Equals(value))
					{
						Logger.GetInstance(typeof(DefaultContentLicensingManager)).Error("Data " + text + " is corrupted. Expected: " + value + ", actual: " + dataChecksum, "DoGetContentLicensingMapFromPreferences");
					}
					else
					{
						// Prefixes are unique per app for a given account and URL, so each app id
						// gets at most one entry.
						dictionary[text4] = new KeyValuePair<long, JsonObject>(num, jsonObject);
					}
				}
				return dictionary;
			}

			/// <summary>
			/// Same order of lookups as the beta URI, using the release config key, the country's
			/// "userapps" service base and the internal fallback.
			/// </summary>
			private static Uri DoGetReleaseContentServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
			{
				string text = Vita.Core.Config.Config.GetInstance().Get("BraribexTellemexPlatformStoreUserAppsBaseUri", countrySettings?.GetServiceBaseUri("userapps")?.ToString());
				if (string.IsNullOrWhiteSpace(text))
				{
					text = Braribex.Tellemex.Platform.Util.FeatureFactory.Internal.StoreUserAppsBaseUri;
				}
				return new Uri(text.TrimEnd('/') + "/api/userapps/v1/u/appidlist?dlcOption=1&includeExpired=true");
			}

			/// <summary>
			/// For each record with a non-blank appId it puts the check time, the serialized JSON
			/// and its checksum under the shared prefix. Records without an appId are skipped. It
			/// only adds or overwrites keys, so records of apps missing from this response remain
			/// in the store and show up on later loads. The caller commits.
			/// </summary>
			private static Vita.Core.Preference.Preferences DoSetContentLicensingListToPreferences(Vita.Core.Preference.Preferences preferences, List<JsonObject> data, string accountId, string url, long checkedTime)
			{
				if (data == null)
				{
					return preferences;
				}
				foreach (JsonObject datum in data)
				{
					if (datum == null)
					{
						continue;
					}
					string text = datum.ParseString("appId");
					if (!string.IsNullOrWhiteSpace(text))
					{
						string text2 = GetChecksumKey(accountId, text, url);
						string value = datum.ToString();
						// The checksum is taken over the same string that is stored, which is what
						// the read path compares against.
						preferences.Put(text2 + "_tms", checkedTime).Put(text2 + "_data", value).Put(text2 + "_ckm", GetDataChecksum(value));
					}
				}
				return preferences;
			}

			/// <summary>
			/// Blocking form of the beta URI lookup, used by the sync loaders.
			/// </summary>
			private static Uri GetBetaContentServiceUriWith(AccountProxy accountProxy)
			{
				return DoGetBetaContentServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings());
			}

			/// <summary>
			/// SHA-1 hex of account, app and URL joined with underscores. It is the key prefix that
			/// ties each cache entry to one account on one service.
			/// </summary>
			private static string GetChecksumKey(string accountId, string appId, string url)
			{
				return Vita.Core.Crypto.Sha1.GetInstance().GenerateInHex(accountId + "_" + appId + "_" + url);
			}

			/// <summary>
			/// Config may override the built-in count, within 0 to 10 times the default. Default 3
			/// with config 20 gives 20; with config 50 it gives 3. A default of 0 makes every
			/// positive override fall back to 0.
			/// </summary>
			private static int GetCmsUserConnectionRetryCount()
			{
				int storeCmsUserConnectionRetryCount = Braribex.Tellemex.Platform.Util.FeatureFactory.Internal.StoreCmsUserConnectionRetryCount;
				int num = Vita.Core.Config.Config.GetInstance().GetInt("BraribexTellemexPlatformStoreCmsUserConnectionRetryCount", storeCmsUserConnectionRetryCount);
				if (num < 0 || num > storeCmsUserConnectionRetryCount * 10)
				{
					num = storeCmsUserConnectionRetryCount;
				}
				return num;
			}

			/// <summary>
			/// Config may override the built-in interval, within 0 to 1000 times the default.
			/// Default 2 with config 5000 gives 2; with config 30 it gives 30.
			/// </summary>
			private static int GetCmsUserConnectionRetryIntervalInSec()
			{
				int storeCmsUserConnectionRetryIntervalInSec = Braribex.Tellemex.Platform.Util.FeatureFactory.Internal.StoreCmsUserConnectionRetryIntervalInSec;
				int num = Vita.Core.Config.Config.GetInstance().GetInt("BraribexTellemexPlatformStoreCmsUserConnectionRetryIntervalInSec", storeCmsUserConnectionRetryIntervalInSec);
				if (num < 0 || num > storeCmsUserConnectionRetryIntervalInSec * 1000)
				{
					num = storeCmsUserConnectionRetryIntervalInSec;
				}
				return num;
			}

			/// <summary>
			/// Sync form of the beta fetch, with the same retry settings as the async form.
			/// </summary>
			private static JsonObject GetContentLicensingDataFromBetaUri(AccountProxy accountProxy, Uri uri)
			{
				return JsonFactory.GetInstance().GetJsonObject(GetContentLicensingDataFromUri(accountProxy, uri, GetCmsUserConnectionRetryCount(), GetCmsUserConnectionRetryIntervalInSec()));
			}

			/// <summary>
			/// Sync form of the release fetch, with the user-apps retry settings.
			/// </summary>
			private static JsonArray GetContentLicensingDataFromReleaseUri(AccountProxy accountProxy, Uri uri)
			{
				return JsonFactory.GetInstance().GetJsonArray(GetContentLicensingDataFromUri(accountProxy, uri, GetUserAppsConnectionRetryCount(), GetUserAppsConnectionRetryIntervalInSec()));
			}

			/// <summary>
			/// Blocking twin of GetContentLicensingDataFromUriAsync, with the same attempt count,
			/// waits and return rules.
			/// </summary>
			private static string GetContentLicensingDataFromUri(AccountProxy accountProxy, Uri uri, int retryCount, int retryIntervalInSec)
			{
				if (retryCount < 0 || retryIntervalInSec < 0)
				{
					return null;
				}
				string content = string.Empty;
				for (int i = retryCount; i >= 0; i--)
				{
					if (!accountProxy.TokenVerifyManually())
					{
						accountProxy.RequestTokenRefresh();
						SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
					}
					else
					{
						ServiceRequest serviceRequest = accountProxy.GetServiceRequest(uri);
						if (serviceRequest == null)
						{
							return null;
						}
						ServiceResponse serviceResponse = serviceRequest.Process();
						if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
						{
							content = serviceResponse.Content;
						}
						if (!string.IsNullOrWhiteSpace(content))
						{
							break;
						}
						SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
					}
				}
				return content;
			}

			/// <summary>
			/// Loads the store synchronously and applies the same filtering as the async path.
			/// </summary>
			private static Dictionary<string, KeyValuePair<long, JsonObject>> GetContentLicensingMapFromPreferences(string accountId, string url)
			{
				return DoGetContentLicensingMapFromPreferences(Vita.Core.Preference.PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences("content_licensing"), accountId, url);
			}

			/// <summary>
			/// Mixing in the machine id ties every stored checksum to the machine that wrote it.
			/// </summary>
			private static string GetDataChecksum(string data)
			{
				return Vita.Core.Crypto.Sha1.GetInstance().GenerateInHex(Vita.Core.Runtime.Platform.GetMachineId() + "_" + data);
			}

			/// <summary>
			/// Blocking form of the release URI lookup.
			/// </summary>
			private static Uri GetReleaseContentServiceUriWith(AccountProxy accountProxy)
			{
				return DoGetReleaseContentServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings());
			}

			/// <summary>
			/// Same clamp rule as the cms count, here applied to the user-apps default and config
			/// key.
			/// </summary>
			private static int GetUserAppsConnectionRetryCount()
			{
				int storeUserAppsConnectionRetryCount = Braribex.Tellemex.Platform.Util.FeatureFactory.Internal.StoreUserAppsConnectionRetryCount;
				int num = Vita.Core.Config.Config.GetInstance().GetInt("BraribexTellemexPlatformStoreUserAppsConnectionRetryCount", storeUserAppsConnectionRetryCount);
				if (num < 0 || num > storeUserAppsConnectionRetryCount * 10)
				{
					num = storeUserAppsConnectionRetryCount;
				}
				return num;
			}

			/// <summary>
			/// Same clamp rule as the cms interval, here applied to the user-apps default and
			/// config key.
			/// </summary>
			private static int GetUserAppsConnectionRetryIntervalInSec()
			{
				int storeUserAppsConnectionRetryIntervalInSec = Braribex.Tellemex.Platform.Util.FeatureFactory.Internal.StoreUserAppsConnectionRetryIntervalInSec;
				int num = Vita.Core.Config.Config.GetInstance().GetInt("BraribexTellemexPlatformStoreUserAppsConnectionRetryIntervalInSec", storeUserAppsConnectionRetryIntervalInSec);
				if (num < 0 || num > storeUserAppsConnectionRetryIntervalInSec * 1000)
				{
					num = storeUserAppsConnectionRetryIntervalInSec;
				}
				return num;
			}

			/// <summary>
			/// Sync beta loader. It matches LoadBetaContentLicensingListAsync step for step,
			/// including replacing the cached list as soon as "apps" parses.
			/// </summary>
			private List<ContentLicensingInfo> LoadBetaContentLicensingList(SyncType syncType)
			{
				List<ContentLicensingInfo> list = new List<ContentLicensingInfo>();
				string accountId = _accountProxy.GetId();
				Uri uri = GetBetaContentServiceUriWith(_accountProxy);
				if (uri == null)
				{
					return list;
				}
				Dictionary<string, KeyValuePair<long, JsonObject>> contentLicensingMapFromPreferences = GetContentLicensingMapFromPreferences(accountId, uri.ToString());
				foreach (string key in contentLicensingMapFromPreferences.Keys)
				{
					if (string.IsNullOrWhiteSpace(key))
					{
						continue;
					}
					long key2 = contentLicensingMapFromPreferences[key].Key;
					JsonObject value = contentLicensingMapFromPreferences[key].Value;
					if (key2 <= 0 || value == null)
					{
						continue;
					}
					ContentLicensingInfo contentLicensingInfo = new ContentLicensingInfo
					{
						AppId = key,
						CreatedTimeUtcInMilli = value.ParseLong("createdTime"),
						Licensing = ConvertFrom(value.ParseString("licensing"))
					};
					string text = value.ParseString("appBranch");
					if (!string.IsNullOrWhiteSpace(text))
					{
						contentLicensingInfo.AppBranch = text;
					}
					if (contentLicensingInfo.Licensing == LicensingType.RecurringSubscriptionUser)
					{
						contentLicensingInfo.ExpiryTimeUtcInMilli = value.ParseLong("expiryTime");
						contentLicensingInfo.OwnershipEndTimeUtcInMilli = Math.Max(value.ParseLong("ownershipEndTime"), contentLicensingInfo.ExpiryTimeUtcInMilli);
					}
					list.Add(contentLicensingInfo);
				}
				if (syncType == SyncType.UseCache)
				{
					return list;
				}
				JsonObject contentLicensingDataFromBetaUri = GetContentLicensingDataFromBetaUri(_accountProxy, uri);
				if (contentLicensingDataFromBetaUri == null)
				{
					return list;
				}
				JsonArray jsonArray = contentLicensingDataFromBetaUri.ParseJsonArray("apps");
				if (jsonArray == null)
				{
					return list;
				}
				list = new List<ContentLicensingInfo>();
				long num = Convert.ToTimestampInMilli(DateTime.UtcNow);
				List<JsonObject> list2 = new List<JsonObject>();
				int num2 = jsonArray.Size();
				for (int i = 0; i < num2; i++)
				{
					JsonObject jsonObject = jsonArray.ParseJsonObject(i);
					if (jsonObject == null)
					{
						continue;
					}
					string text2 = jsonObject.ParseString("app_id");
					if (!string.IsNullOrWhiteSpace(text2))
					{
						long num3 = jsonObject.ParseLong("update_time");
						if (num3 >= 0)
						{
							ContentLicensingInfo contentLicensingInfo2 = new ContentLicensingInfo
							{
								AppId = text2,
								AppBranch = "beta",
								CreatedTimeUtcInMilli = num3
							};
							JsonObject jsonObject2 = JsonFactory.GetInstance().CreateJsonObject().Put("appId", contentLicensingInfo2.AppId)
								.Put("appBranch", contentLicensingInfo2.AppBranch)
								.Put("createdTime", contentLicensingInfo2.CreatedTimeUtcInMilli);
							contentLicensingInfo2.Licensing = LicensingType.BetaTestingUser;
							jsonObject2.Put("licensing", Braribex.Vita.Core.Util.EnumExtension.GetDescription<LicensingType>(LicensingType.BetaTestingUser));
							list.Add(contentLicensingInfo2);
							list2.Add(jsonObject2);
						}
					}
				}
				if (!SetContentLicensingListToPreferences(accountId, list2, uri.ToString(), num))
				{
					Logger.GetInstance(typeof(DefaultContentLicensingManager)).Error("Can not save beta content licensing info", "LoadBetaContentLicensingList");
				}
				return list;
			}

			/// <summary>
			/// Sync release loader. It matches LoadReleaseContentLicensingListAsync step for step.
			/// </summary>
			private List<ContentLicensingInfo> LoadReleaseContentLicensingList(SyncType syncType)
			{
				List<ContentLicensingInfo> list = new List<ContentLicensingInfo>();
				string accountId = _accountProxy.GetId();
				Uri uri = GetReleaseContentServiceUriWith(_accountProxy);
				if (uri == null)
				{
					return list;
				}
				Dictionary<string, KeyValuePair<long, JsonObject>> contentLicensingMapFromPreferences = GetContentLicensingMapFromPreferences(accountId, uri.ToString());
				foreach (string key in contentLicensingMapFromPreferences.Keys)
				{
					if (string.IsNullOrWhiteSpace(key))
					{
						continue;
					}
					long key2 = contentLicensingMapFromPreferences[key].Key;
					JsonObject value = contentLicensingMapFromPreferences[key].Value;
					if (key2 <= 0 || value == null)
					{
						continue;
					}
					ContentLicensingInfo contentLicensingInfo = new ContentLicensingInfo
					{
						AppId = key,
						AppParent = value.ParseString("appParent"),
						CreatedTimeUtcInMilli = value.ParseLong("createdTime"),
						Licensing = ConvertFrom(value.ParseString("licensing"))
					};
					if (contentLicensingInfo.Licensing == LicensingType.RecurringSubscriptionUser)
					{
						contentLicensingInfo.ExpiryTimeUtcInMilli = value.ParseLong("expiryTime");
						contentLicensingInfo.OwnershipEndTimeUtcInMilli = Math.Max(value.ParseLong("ownershipEndTime"), contentLicensingInfo.ExpiryTimeUtcInMilli);
					}
					list.Add(contentLicensingInfo);
				}
				if (syncType == SyncType.UseCache)
				{
					return list;
				}
				JsonArray contentLicensingDataFromReleaseUri = GetContentLicensingDataFromReleaseUri(_accountProxy, uri);
				if (contentLicensingDataFromReleaseUri == null)
				{
					return list;
				}
				list = new List<ContentLicensingInfo>();
				long num = Convert.ToTimestampInMilli(DateTime.UtcNow);
				List<JsonObject> list2 = new List<JsonObject>();
				int num2 = contentLicensingDataFromReleaseUri.Size();
				for (int i = 0; i < num2; i++)
				{
					JsonObject jsonObject = contentLicensingDataFromReleaseUri.ParseJsonObject(i);
					if (jsonObject == null)
					{
						continue;
					}
					string text = jsonObject.ParseString("appId");
					if (!string.IsNullOrWhiteSpace(text))
					{
						long num3 = jsonObject.ParseLong("createdDate");
						if (num3 >= 0)
						{
							ContentLicensingInfo contentLicensingInfo2 = new ContentLicensingInfo
							{
								AppId = text,
								CreatedTimeUtcInMilli = num3
							};
							JsonObject jsonObject2 = JsonFactory.GetInstance().CreateJsonObject().Put("appId", contentLicensingInfo2.AppId)
								.Put("createdTime", contentLicensingInfo2.CreatedTimeUtcInMilli);
							if (jsonObject.HasKey("expireDate"))
							{
								contentLicensingInfo2.ExpiryTimeUtcInMilli = jsonObject.ParseLong("expireDate");
								contentLicensingInfo2.OwnershipEndTimeUtcInMilli = Math.Max(jsonObject.ParseLong("ownershipEndDate"), contentLicensingInfo2.ExpiryTimeUtcInMilli);
								contentLicensingInfo2.Licensing = LicensingType.RecurringSubscriptionUser;
								jsonObject2.Put("expiryTime", contentLicensingInfo2.ExpiryTimeUtcInMilli).Put("ownershipEndTime", contentLicensingInfo2.OwnershipEndTimeUtcInMilli).Put("licensing", Braribex.Vita.Core.Util.EnumExtension.GetDescription<LicensingType>(LicensingType.RecurringSubscriptionUser));
							}
							else
							{
								contentLicensingInfo2.Licensing = LicensingType.OneTimePurchaseUser;
								jsonObject2.Put("licensing", Braribex.Vita.Core.Util.EnumExtension.GetDescription<LicensingType>(LicensingType.OneTimePurchaseUser));
							}
							if (jsonObject.HasKey("parentId"))
							{
								contentLicensingInfo2.AppParent = jsonObject.ParseString("parentId");
								jsonObject2.Put("appParent", contentLicensingInfo2.AppParent);
							}
							list.Add(contentLicensingInfo2);
							list2.Add(jsonObject2);
						}
					}
				}
				if (!SetContentLicensingListToPreferences(accountId, list2, uri.ToString(), num))
				{
					Logger.GetInstance(typeof(DefaultContentLicensingManager)).Error("Can not save release content licensing info", "LoadReleaseContentLicensingList");
				}
				return list;
			}

			/// <summary>
			/// Sync entry point. As in the async form, release entries come before beta entries.
			/// </summary>
			protected override List<ContentLicensingInfo> OnLoadContentLicensingList(SyncType syncType)
			{
				List<ContentLicensingInfo> list = LoadReleaseContentLicensingList(syncType);
				List<ContentLicensingInfo> collection = LoadBetaContentLicensingList(syncType);
				list.AddRange(collection);
				return list;
			}

			/// <summary>
			/// Binds a full Account to the proxy. The proxy then serves the id used for cache keys
			/// and the requests sent.
			/// </summary>
			protected override ContentLicensingManager OnSetAccount(Account account)
			{
				_accountProxy.SetAccount(account);
				return this;
			}

			/// <summary>
			/// Gives the proxy a fallback id and token, used when the manager is bound without an
			/// Account object.
			/// </summary>
			protected override ContentLicensingManager OnSetAccount(string accountId, string accountToken)
			{
				_accountProxy.SetFallbackAccountId(accountId).SetFallbackAccessToken(accountToken);
				return this;
			}

			/// <summary>
			/// Blocking twin of SetContentLicensingListToPreferencesAsync, with the same false
			/// cases.
			/// </summary>
			private static bool SetContentLicensingListToPreferences(string accountId, List<JsonObject> data, string url, long checkedTime)
			{
				if (string.IsNullOrWhiteSpace(accountId) || data == null)
				{
					return false;
				}
				Vita.Core.Preference.Preferences preferences = DoSetContentLicensingListToPreferences(Vita.Core.Preference.PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences("content_licensing"), data, accountId, url, checkedTime);
				if (preferences == null)
				{
					return false;
				}
				return preferences.Commit();
			}
		}

		/// <summary>
		/// Builds a factory whose managers are bound through the id/token overload of SetAccount.
		/// </summary>
		public DefaultContentLicensingManagerFactory(string accountId, string accountToken)
			: base(accountId, accountToken)
		{
		}

		/// <summary>
		/// Builds a factory whose managers are bound to the given Account.
		/// </summary>
		public DefaultContentLicensingManagerFactory(Account accountIdentity)
			: base(accountIdentity)
		{
		}

		/// <summary>
		/// Creates a new manager on every call. A non-null AccountIdentity takes precedence over
		/// the id/token pair.
		/// </summary>
		protected override ContentLicensingManager OnGetContentLicensingManager()
		{
			DefaultContentLicensingManager defaultContentLicensingManager = new DefaultContentLicensingManager();
			if (AccountIdentity != null)
			{
				return defaultContentLicensingManager.SetAccount(AccountIdentity);
			}
			return defaultContentLicensingManager.SetAccount(AccountId, AccountToken);
		}
	}
}
