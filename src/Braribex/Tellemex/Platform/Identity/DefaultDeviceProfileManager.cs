/*
 * Collects a description of the local machine (OS, this module as an app, SteamVR runtimes and
 * connected headsets) and uploads it as JSON to a configured device-profile service, or reads back
 * the profiles stored there. Each operation comes in a blocking and an async form with the same
 * steps. All requests go through one AccountProxy per instance, whose account is set through
 * OnSetAccount, and every request loop verifies the token, asks for a refresh on failure and
 * retries after a fixed pause up to a configured count. Reading turns the response into
 * DeviceProfile objects, keeping only this machine's profile unless showAll is set and dropping
 * entries whose types map to no known enum value.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Net;
using Braribex.Vita.Core.Runtime;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Diagnostics;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Identity
{
    /// <summary>
    /// Supplies the detect, list, send and account hooks of DeviceProfileManager; OnGetAppInfo and
    /// OnGetPlatformInfo stay virtual so a subclass can change what the detected profile reports.
    /// </summary>
    internal class DefaultDeviceProfileManager : DeviceProfileManager
    {
        /// <summary>
        /// Listing and sending use the same path; the send loop sets the POST verb, a JSON body and
        /// a content type on its request, while the list loop sends the request as
        /// GetServiceRequest returns it.
        /// </summary>
        private const string GetDeviceProfileListUriPath = "/RME/SS/api/device-profile/v1/profiles";

        private const string SendDeviceProfileUriPath = "/RME/SS/api/device-profile/v1/profiles";

        /// <summary>
        /// Created once in the constructor and passed to every request loop, so credentials given
        /// to either OnSetAccount overload apply to all calls made after them.
        /// </summary>
        private readonly AccountProxy _accountProxy;

        public DefaultDeviceProfileManager()
        {
            _accountProxy = new AccountProxy();
        }

        /// <summary>
        /// Reads the retry count from config, with the feature default as fallback. A value below 0
        /// or above ten times the default is replaced by the default: with a default of 3, a
        /// setting of 30 is kept, while 31 or -1 become 3. The loops run while the count is at
        /// least 0, so a count of N allows N+1 passes.
        /// </summary>
        private static int GetConnectionRetryCount()
        {
            var defaultValue = FeatureFactory.Internal.IdentityDeviceProfileConnectionRetryCount;
            var retryCount = Config.GetInstance().GetInt("BraribexTellemexPlatformIdentityDeviceProfileConnectionRetryCount", defaultValue);
            if (retryCount < 0 || retryCount > defaultValue * 10)
            {
                retryCount = defaultValue;
            }
            return retryCount;
        }

        /// <summary>
        /// Reads the pause between attempts in seconds, with the same fallback. The accepted range
        /// is 0 to a thousand times the default: with a default of 2, anything from 0 to 2000 is
        /// kept. A setting of 0 makes retries follow each other without a pause.
        /// </summary>
        private static int GetConnectionRetryIntervalInSec()
        {
            var defaultValue = FeatureFactory.Internal.IdentityDeviceProfileConnectionRetryIntervalInSec;
            var retryIntervalInSec = Config.GetInstance().GetInt("BraribexTellemexPlatformIdentityDeviceProfileConnectionRetryIntervalInSec", defaultValue);
            if (retryIntervalInSec < 0 || retryIntervalInSec > defaultValue * 1000)
            {
                retryIntervalInSec = defaultValue;
            }
            return retryIntervalInSec;
        }

        /// <summary>
        /// Retry loop for reading the list. Each pass first checks the token. A failed check asks
        /// for a refresh, waits and uses up a pass without sending anything. On Ok the body is
        /// parsed. NetworkError and ServerError return at once without a retry, and any other
        /// status waits and tries again. With a count of 2 there are at most three passes. After
        /// the last pass the last body is logged and a default-constructed result is returned.
        /// </summary>
        private static async Task<GetDeviceProfileListResult> GetDeviceProfileListFromUriAsync(AccountProxy accountProxy, Uri uri, bool showAll)
        {
            var remainingRetryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            // Holds the body of the latest response so the log after the loop can show it; it
            // stays empty when every pass failed the token check.
            var content = string.Empty;
            while (remainingRetryCount >= 0)
            {
                if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                {
                    accountProxy.RequestTokenRefresh();
                    // SpinUntil with a condition that never becomes true simply waits out the
                    // whole timeout, holding the current thread inside this async method instead
                    // of yielding it.
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    remainingRetryCount--;
                    continue;
                }

                var request = accountProxy.GetServiceRequest(uri);
                // A missing request ends the loop at once with InvalidUri; it is not retried.
                if (request == null)
                {
                    return new GetDeviceProfileListResult { Status = ServiceManagerFactory.ResultStatus.InvalidUri };
                }

                var response = await request.ProcessAsync().ConfigureAwait(false);
                content = response.Content;

                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    return ParseGetDeviceProfileListResultFrom(content, showAll);
                }

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetDeviceProfileListResult { Status = ServiceManagerFactory.ResultStatus.NetworkError };
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetDeviceProfileListResult { Status = ServiceManagerFactory.ResultStatus.ServerError };
                }

                // Only statuses other than Ok, NetworkError and ServerError reach this point, so
                // only those are retried.
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                remainingRetryCount--;
            }
            Logger.GetInstance(typeof(DefaultDeviceProfileManager)).Error("Unexpected response in async: " + content);
            return new GetDeviceProfileListResult();
        }

        /// <summary>
        /// Turns the SteamVR install entries into runtime entries tagged SteamVR. Null entries and
        /// entries with a blank InstallVersion are skipped, so the result can be shorter than the
        /// source list or empty.
        /// </summary>
        private static async Task<List<RuntimeInfo>> GetRuntimeListAsync()
        {
            var runtimeInfoList = new List<RuntimeInfo>();
            var steamVrInfoList = await SteamVRManager.GetRuntimeListAsync().ConfigureAwait(false);
            // Returning early on an empty source gives the same empty list the loop would produce.
            if (steamVrInfoList.Count <= 0)
            {
                return runtimeInfoList;
            }
            foreach (var steamVrInfo in steamVrInfoList)
            {
                if (steamVrInfo == null)
                {
                    continue;
                }

                var runtimeVersion = steamVrInfo.InstallVersion;
                if (string.IsNullOrWhiteSpace(runtimeVersion))
                {
                    continue;
                }

                runtimeInfoList.Add(new RuntimeInfo
                {
                    Runtime = RuntimeType.SteamVR,
                    RuntimeVersion = runtimeVersion
                });
            }
            return runtimeInfoList;
        }

        /// <summary>
        /// Builds the profile of this machine: a single app entry from OnGetAppInfo, the OS type
        /// and version from OnGetPlatformInfo, headsets from GetHmdList and runtimes from the async
        /// SteamVR query. Only the runtime query is awaited; the other parts are read
        /// synchronously.
        /// </summary>
        protected override async Task<DeviceProfile> OnDetectDeviceProfileAsync()
        {
            var osInfo = OnGetPlatformInfo();
            var runtimeInfoList = await GetRuntimeListAsync().ConfigureAwait(false);
            return new DeviceProfile
            {
                AppList = new List<AppInfo>
                {
                    OnGetAppInfo()
                },
                CustomName = Braribex.Vita.Core.Runtime.Platform.GetMachineName(),
                HmdList = GetHmdList(),
                MachineId = Braribex.Vita.Core.Runtime.Platform.GetMachineId(),
                Platform = osInfo.Key,
                PlatformVersion = osInfo.Value,
                RuntimeList = runtimeInfoList
            };
        }

        /// <summary>
        /// Resolves the list URI and hands it to the async retry loop. A null URI is logged and
        /// reported as InvalidData without any request being made.
        /// </summary>
        protected override async Task<GetDeviceProfileListResult> OnGetDeviceProfileListAsync(bool showAll)
        {
            var uri = GetGetDeviceProfileListServiceUri();
            if (uri == null)
            {
                Logger.GetInstance(typeof(DefaultDeviceProfileManager)).Error("Invalid get device profile list service URI in async");
                return new GetDeviceProfileListResult { Status = ServiceManagerFactory.ResultStatus.InvalidData };
            }
            return await GetDeviceProfileListFromUriAsync(_accountProxy, uri, showAll).ConfigureAwait(false);
        }

        /// <summary>
        /// Resolves the send URI and hands it to the async retry loop. A null URI is logged and
        /// reported as InvalidData.
        /// </summary>
        protected override async Task<ServiceManagerFactory.ResultStatus> OnSendDeviceProfileAsync(DeviceProfile deviceProfile)
        {
            var uri = GetSendDeviceProfileServiceUri();
            if (uri == null)
            {
                Logger.GetInstance(typeof(DefaultDeviceProfileManager)).Error("Invalid send device profile service URI in async");
                return ServiceManagerFactory.ResultStatus.InvalidData;
            }
            return await SendDeviceProfileToUriAsync(_accountProxy, uri, deviceProfile).ConfigureAwait(false);
        }

        /// <summary>
        /// Async upload loop with the same token handling and status rules as the list loop. The
        /// JSON body is rebuilt from the profile on each pass, and Unknown is returned when the
        /// passes run out.
        /// </summary>
        private static async Task<ServiceManagerFactory.ResultStatus> SendDeviceProfileToUriAsync(AccountProxy accountProxy, Uri uri, DeviceProfile deviceProfile)
        {
            var remainingRetryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            while (remainingRetryCount >= 0)
            {
                if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    remainingRetryCount--;
                    continue;
                }

                var request = accountProxy.GetServiceRequest(uri);
                if (request == null)
                {
                    return ServiceManagerFactory.ResultStatus.InvalidUri;
                }

                // Each pass builds a fresh POST request carrying the serialized profile as
                // application/json.
                var response = await request.SetVerb("POST")
                                            .SetBody(GetSendDeviceProfileBody(deviceProfile))
                                            .SetContentType("application/json")
                                            .ProcessAsync()
                                            .ConfigureAwait(false);
                content = response.Content;
                
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    return ServiceManagerFactory.ResultStatus.Ok;
                }

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return ServiceManagerFactory.ResultStatus.NetworkError;
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return ServiceManagerFactory.ResultStatus.ServerError;
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                remainingRetryCount--;
            }
            Logger.GetInstance(typeof(DefaultDeviceProfileManager)).Error("Unexpected response in async: " + content);
            return ServiceManagerFactory.ResultStatus.Unknown;
        }

        /// <summary>
        /// Takes the base URI from config. A blank value falls back to the feature default.
        /// Trailing slashes are trimmed because the path starts with "/", so a base ending in "/"
        /// or "//" still joins with a single slash.
        /// </summary>
        private static Uri GetGetDeviceProfileListServiceUri()
        {
            var baseUri = Config.GetInstance().Get("BraribexTellemexPlatformIdentityDeviceProfileBaseUri", FeatureFactory.Internal.IdentityDeviceProfileBaseUri);
            if (string.IsNullOrWhiteSpace(baseUri))
            {
                baseUri = FeatureFactory.Internal.IdentityDeviceProfileBaseUri;
            }
            return new Uri(baseUri.TrimEnd('/') + GetDeviceProfileListUriPath);
        }

        /// <summary>
        /// Blocking form of GetDeviceProfileListFromUriAsync. It has the same passes, waits and
        /// status mapping but uses TokenVerifyManually and Process.
        /// </summary>
        private static GetDeviceProfileListResult GetDeviceProfileListFromUri(AccountProxy accountProxy, Uri uri, bool showAll)
        {
            var remainingRetryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            while (remainingRetryCount >= 0)
            {
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    remainingRetryCount--;
                    continue;
                }

                var request = accountProxy.GetServiceRequest(uri);
                if (request == null)
                {
                    return new GetDeviceProfileListResult { Status = ServiceManagerFactory.ResultStatus.InvalidUri };
                }

                var response = request.Process();
                content = response.Content;

                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    return ParseGetDeviceProfileListResultFrom(content, showAll);
                }

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetDeviceProfileListResult { Status = ServiceManagerFactory.ResultStatus.NetworkError };
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetDeviceProfileListResult { Status = ServiceManagerFactory.ResultStatus.ServerError };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                remainingRetryCount--;
            }
            Logger.GetInstance(typeof(DefaultDeviceProfileManager)).Error("Unexpected response: " + content);
            return new GetDeviceProfileListResult();
        }

        /// <summary>
        /// Turns connected headsets into profile entries. Null entries, entries of Unknown type and
        /// entries with a blank serial number are skipped. The serial number is also used as
        /// UniqueId.
        /// </summary>
        private static List<HmdInfo> GetHmdList()
        {
            var hmdInfoList = new List<HmdInfo>();
            var hmdDeviceInfoList = HmdDeviceManager.GetConnectedDeviceList();
            if (hmdDeviceInfoList.Count <= 0)
            {
                return hmdInfoList;
            }
            foreach (var hmdDeviceInfo in hmdDeviceInfoList)
            {
                if (hmdDeviceInfo == null)
                {
                    continue;
                }

                var hmdDeviceType = hmdDeviceInfo.Type;
                if (hmdDeviceType == HmdDeviceManager.DeviceType.Unknown)
                {
                    continue;
                }

                var serialNumber = hmdDeviceInfo.SerialNumber;
                if (string.IsNullOrWhiteSpace(serialNumber))
                {
                    continue;
                }

                hmdInfoList.Add(new HmdInfo
                {
                    SerialNumber = serialNumber,
                    Type = hmdDeviceType,
                    UniqueId = serialNumber
                });
            }
            return hmdInfoList;
        }

        /// <summary>
        /// Blocking form of GetRuntimeListAsync, with the same filtering of null entries and blank
        /// versions.
        /// </summary>
        private static List<RuntimeInfo> GetRuntimeList()
        {
            var runtimeInfoList = new List<RuntimeInfo>();
            var steamVrInfoList = SteamVRManager.GetRuntimeList();
            if (steamVrInfoList.Count <= 0)
            {
                return runtimeInfoList;
            }
            foreach (var steamVrInfo in steamVrInfoList)
            {
                if (steamVrInfo == null)
                {
                    continue;
                }

                var runtimeVersion = steamVrInfo.InstallVersion;
                if (string.IsNullOrWhiteSpace(runtimeVersion))
                {
                    continue;
                }

                runtimeInfoList.Add(new RuntimeInfo
                {
                    Runtime = RuntimeType.SteamVR,
                    RuntimeVersion = runtimeVersion
                });
            }
            return runtimeInfoList;
        }

        /// <summary>
        /// Serializes a profile into an object with the keys apps, hmds, os and runtimes. Null
        /// entries in each list are skipped. Enum fields are written as their descriptions, which
        /// is what the Parse helpers match against, except model_id, which uses the enum name.
        /// AppList, RuntimeList and HmdList must not be null, since foreach over a null list
        /// throws.
        /// </summary>
        private static string GetSendDeviceProfileBody(DeviceProfile deviceProfile)
        {
            // The machine id goes under "id" in "os", the key that
            // ParseGetDeviceProfileListResultFrom compares with the local machine id to find this
            // machine's profile.
            var osJsonObject = JsonFactory.GetInstance()
                                          .CreateJsonObject()
                                          .Put("custom_name", deviceProfile.CustomName)
                                          .Put("id", deviceProfile.MachineId)
                                          .Put("platform", deviceProfile.Platform.GetDescription())
                                          .Put("version", deviceProfile.PlatformVersion);

            var appListJsonArray = JsonFactory.GetInstance().CreateJsonArray();
            foreach (var appInfo in deviceProfile.AppList)
            {
                if (appInfo == null)
                {
                    continue;
                }

                var appInfoJsonObject = JsonFactory.GetInstance()
                                                   .CreateJsonObject()
                                                   .Put("platform", appInfo.App.GetDescription())
                                                   .Put("version", appInfo.AppVersion);

                var clientType = appInfo.ClientType;
                // client_type is left out entirely when blank rather than written as an empty
                // value.
                if (!string.IsNullOrWhiteSpace(clientType))
                {
                    appInfoJsonObject.Put("client_type", clientType);
                }

                appListJsonArray.Append(appInfoJsonObject);
            }

            var runtimeListJsonArray = JsonFactory.GetInstance().CreateJsonArray();
            foreach (var runtimeInfo in deviceProfile.RuntimeList)
            {
                if (runtimeInfo == null)
                {
                    continue;
                }

                runtimeListJsonArray.Append(JsonFactory.GetInstance()
                                                       .CreateJsonObject()
                                                       .Put("platform", runtimeInfo.Runtime.GetDescription())
                                                       .Put("version", runtimeInfo.RuntimeVersion));
            }

            var hmdListJsonArray = JsonFactory.GetInstance().CreateJsonArray();
            foreach (var hmdInfo in deviceProfile.HmdList)
            {
                if (hmdInfo == null)
                {
                    continue;
                }

                // model_id uses the enum name; ParseDeviceTypeFrom accepts either the name or the
                // description, so a headset type written here is recognised when the list is read
                // back.
                hmdListJsonArray.Append(JsonFactory.GetInstance()
                                                   .CreateJsonObject()
                                                   .Put("model_id", hmdInfo.Type.ToString())
                                                   .Put("serial_number", hmdInfo.SerialNumber)
                                                   .Put("unique_id", hmdInfo.UniqueId));
            }

            return JsonFactory.GetInstance()
                              .CreateJsonObject()
                              .Put("apps", appListJsonArray)
                              .Put("hmds", hmdListJsonArray)
                              .Put("os", osJsonObject)
                              .Put("runtimes", runtimeListJsonArray)
                              .ToString();
        }

        /// <summary>
        /// Built the same way as the list URI, including the blank-value fallback and slash
        /// trimming; both resolve to the same endpoint.
        /// </summary>
        private static Uri GetSendDeviceProfileServiceUri()
        {
            var baseUri = Config.GetInstance().Get("BraribexTellemexPlatformIdentityDeviceProfileBaseUri", FeatureFactory.Internal.IdentityDeviceProfileBaseUri);
            if (string.IsNullOrWhiteSpace(baseUri))
            {
                baseUri = FeatureFactory.Internal.IdentityDeviceProfileBaseUri;
            }
            return new Uri(baseUri.TrimEnd('/') + SendDeviceProfileUriPath);
        }

        /// <summary>
        /// Blocking form of OnDetectDeviceProfileAsync; it differs only in reading the SteamVR
        /// runtimes synchronously.
        /// </summary>
        protected override DeviceProfile OnDetectDeviceProfile()
        {
            var osInfo = OnGetPlatformInfo();
            var runtimeInfoList = GetRuntimeList();
            return new DeviceProfile
            {
                AppList = new List<AppInfo>
                {
                    OnGetAppInfo()
                },
                CustomName = Braribex.Vita.Core.Runtime.Platform.GetMachineName(),
                HmdList = GetHmdList(),
                MachineId = Braribex.Vita.Core.Runtime.Platform.GetMachineId(),
                Platform = osInfo.Key,
                PlatformVersion = osInfo.Value,
                RuntimeList = runtimeInfoList
            };
        }

        /// <summary>
        /// Reports this module with App set to Unknown. The list parser drops app entries whose
        /// type is Unknown, so an app uploaded with these defaults is missing from AppList when
        /// read back unless a subclass returns a known AppType. A blank ClientType is left out of
        /// the uploaded body.
        /// </summary>
        protected virtual AppInfo OnGetAppInfo()
        {
            return new AppInfo
            {
                App = AppType.Unknown,
                AppVersion = WebUserAgent.GetModuleVersion(),
                ClientType = WebUserAgent.GetModuleInstanceName()
            };
        }

        /// <summary>
        /// Blocking form of OnGetDeviceProfileListAsync: a null URI is logged as InvalidData, and
        /// otherwise the blocking retry loop runs.
        /// </summary>
        protected override GetDeviceProfileListResult OnGetDeviceProfileList(bool showAll)
        {
            var uri = GetGetDeviceProfileListServiceUri();
            if (uri == null)
            {
                Logger.GetInstance(typeof(DefaultDeviceProfileManager)).Error("Invalid get device profile list service URI");
                return new GetDeviceProfileListResult { Status = ServiceManagerFactory.ResultStatus.InvalidData };
            }
            return GetDeviceProfileListFromUri(_accountProxy, uri, showAll);
        }

        /// <summary>
        /// The key is always Windows. The value is major.minor only, so an OS version of 10.0.19045
        /// is reported as "10.0", and a null Version gives "0.0".
        /// </summary>
        protected virtual KeyValuePair<PlatformType, string> OnGetPlatformInfo()
        {
            return new KeyValuePair<PlatformType, string>(PlatformType.Windows, Environment.OSVersion.Version?.ToString(2) ?? "0.0");
        }

        /// <summary>
        /// Blocking form of OnSendDeviceProfileAsync, with the same InvalidData result for a null
        /// URI.
        /// </summary>
        protected override ServiceManagerFactory.ResultStatus OnSendDeviceProfile(DeviceProfile deviceProfile)
        {
            var uri = GetSendDeviceProfileServiceUri();
            if (uri == null)
            {
                Logger.GetInstance(typeof(DefaultDeviceProfileManager)).Error("Invalid send device profile service URI");
                return ServiceManagerFactory.ResultStatus.InvalidData;
            }
            return SendDeviceProfileToUri(_accountProxy, uri, deviceProfile);
        }

        /// <summary>
        /// Hands the account to the shared proxy and returns this instance so calls can be chained.
        /// </summary>
        protected override DeviceProfileManager OnSetAccount(Account account)
        {
            _accountProxy.SetAccount(account);
            return this;
        }

        /// <summary>
        /// Stores the id and token on the proxy as fallback credentials, then returns this instance
        /// for chaining.
        /// </summary>
        protected override DeviceProfileManager OnSetAccount(string accountId, string accountToken)
        {
            _accountProxy.SetFallbackAccountId(accountId).SetFallbackAccessToken(accountToken);
            return this;
        }

        /// <summary>
        /// Scans every AppType value and returns the first whose description equals the text
        /// exactly, case included. Null gives Unknown without a log entry, while unmatched text is
        /// logged before Unknown is returned.
        /// </summary>
        private static AppType ParseAppTypeFrom(string content)
        {
            if (content == null)
            {
                return AppType.Unknown;
            }

            foreach (var appTypeEnum in (AppType[])Enum.GetValues(typeof(AppType)))
            {
                if (appTypeEnum.GetDescription().Equals(content))
                {
                    return appTypeEnum;
                }
            }
            Logger.GetInstance(typeof(DefaultDeviceProfileManager)).Error("Can not parse app type: " + content);
            return AppType.Unknown;
        }

        /// <summary>
        /// Turns a response body into profiles. A blank body counts as success with nothing parsed,
        /// and a body that isn't a JSON object gives InvalidResponse. A profile entry is skipped
        /// when it isn't an object, has no "os" object, belongs to another machine while showAll is
        /// false, or names an unknown platform. Inside a kept profile, app, runtime and headset
        /// entries with an unknown type are dropped one by one, but the profile itself stays.
        /// </summary>
        private static GetDeviceProfileListResult ParseGetDeviceProfileListResultFrom(string content, bool showAll)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                // Only Status is set here; ProfileList keeps whatever default the result type
                // gives it.
                return new GetDeviceProfileListResult { Status = ServiceManagerFactory.ResultStatus.Ok };
            }

            var responseJsonObject = JsonFactory.GetInstance().GetJsonObject(content);
            if (responseJsonObject == null)
            {
                return new GetDeviceProfileListResult { Status = ServiceManagerFactory.ResultStatus.InvalidResponse };
            }

            var profileList = new List<DeviceProfile>();
            var profileJsonArray = responseJsonObject.ParseJsonArray("profiles");
            var profileJsonArraySize = profileJsonArray.Size();
            for (var index = 0; index < profileJsonArraySize; index++)
            {
                var profileJsonObject = profileJsonArray.ParseJsonObject(index);
                if (profileJsonObject == null)
                {
                    continue;
                }

                var osJsonObject = profileJsonObject.ParseJsonObject("os");
                if (osJsonObject == null)
                {
                    continue;
                }

                var machineId = osJsonObject.ParseString("id");
                // Equals is called on the local id, so a profile with no "id" never counts as the
                // current one. With showAll false and three profiles of which one matches, the
                // result holds one profile.
                var showCurrent = Braribex.Vita.Core.Runtime.Platform.GetMachineId().Equals(machineId);
                if (!showAll && !showCurrent)
                {
                    continue;
                }

                var devicePlatform = ParsePlatformTypeFrom(osJsonObject.ParseString("platform"));
                if (devicePlatform == PlatformType.Unknown)
                {
                    continue;
                }

                var deviceProfile = new DeviceProfile
                {
                    MachineId = machineId,
                    Platform = devicePlatform,
                    PlatformVersion = osJsonObject.ParseString("version")
                };
                // custom_name is copied only when the key exists; otherwise CustomName keeps the
                // DeviceProfile default.
                if (osJsonObject.HasKey("custom_name"))
                {
                    deviceProfile.CustomName = osJsonObject.ParseString("custom_name");
                }

                var appJsonArray = profileJsonObject.ParseJsonArray("apps");
                var appJsonArraySize = appJsonArray.Size();
                for (var subIndex = 0; subIndex < appJsonArraySize; subIndex++)
                {
                    var appInfoJsonObject = appJsonArray.ParseJsonObject(subIndex);
                    if (appInfoJsonObject == null)
                    {
                        continue;
                    }

                    var appType = ParseAppTypeFrom(appInfoJsonObject.ParseString("platform"));
                    if (appType == AppType.Unknown)
                    {
                        continue;
                    }

                    deviceProfile.AppList.Add(new AppInfo
                    {
                        App = appType,
                        AppVersion = appInfoJsonObject.ParseString("version"),
                        ClientType = appInfoJsonObject.ParseString("client_type")
                    });
                }

                var runtimeJsonArray = profileJsonObject.ParseJsonArray("runtimes");
                var runtimeJsonArraySize = runtimeJsonArray.Size();
                for (var subIndex = 0; subIndex < runtimeJsonArraySize; subIndex++)
                {
                    var runtimeInfoJsonObject = runtimeJsonArray.ParseJsonObject(subIndex);
                    if (runtimeInfoJsonObject == null)
                    {
                        continue;
                    }

                    var runtimeType = ParseRuntimeTypeFrom(runtimeInfoJsonObject.ParseString("platform"));
                    if (runtimeType == RuntimeType.Unknown)
                    {
                        continue;
                    }

                    deviceProfile.RuntimeList.Add(new RuntimeInfo
                    {
                        Runtime = runtimeType,
                        RuntimeVersion = runtimeInfoJsonObject.ParseString("version")
                    });
                }

                var hmdJsonArray = profileJsonObject.ParseJsonArray("hmds");
                var hmdJsonArraySize = hmdJsonArray.Size();
                for (var subIndex = 0; subIndex < hmdJsonArraySize; subIndex++)
                {
                    var hmdInfoJsonObject = hmdJsonArray.ParseJsonObject(subIndex);
                    if (hmdInfoJsonObject == null)
                    {
                        continue;
                    }

                    // The upload writes the enum name here, and the parser also accepts the
                    // description.
                    var hmdDeviceType = ParseDeviceTypeFrom(hmdInfoJsonObject.ParseString("model_id"));
                    if (hmdDeviceType == HmdDeviceManager.DeviceType.Unknown)
                    {
                        continue;
                    }

                    deviceProfile.HmdList.Add(new HmdInfo
                    {
                        Type = hmdDeviceType,
                        SerialNumber = hmdInfoJsonObject.ParseString("serial_number"),
                        UniqueId = hmdInfoJsonObject.ParseString("unique_id")
                    });
                }

                profileList.Add(deviceProfile);
            }

            return new GetDeviceProfileListResult
            {
                ProfileList = profileList,
                Status = ServiceManagerFactory.ResultStatus.Ok
            };
        }

        /// <summary>
        /// Like the other Parse helpers, but text equal to either the enum name or its description
        /// matches, tried value by value in enum order.
        /// </summary>
        private static HmdDeviceManager.DeviceType ParseDeviceTypeFrom(string content)
        {
            if (content == null)
            {
                return HmdDeviceManager.DeviceType.Unknown;
            }

            foreach (var deviceTypeEnum in (HmdDeviceManager.DeviceType[])Enum.GetValues(typeof(HmdDeviceManager.DeviceType)))
            {
                if (content.Equals(deviceTypeEnum.ToString()) || content.Equals(deviceTypeEnum.GetDescription()))
                {
                    return deviceTypeEnum;
                }
            }
            Logger.GetInstance(typeof(DefaultDeviceProfileManager)).Error("Can not parse device type: " + content);
            return HmdDeviceManager.DeviceType.Unknown;
        }

        /// <summary>
        /// Exact match against each PlatformType description. Null gives Unknown silently, and
        /// unmatched text is logged before Unknown is returned.
        /// </summary>
        private static PlatformType ParsePlatformTypeFrom(string content)
        {
            if (content == null)
            {
                return PlatformType.Unknown;
            }

            foreach (var platformTypeEnum in (PlatformType[])Enum.GetValues(typeof(PlatformType)))
            {
                if (platformTypeEnum.GetDescription().Equals(content))
                {
                    return platformTypeEnum;
                }
            }
            Logger.GetInstance(typeof(DefaultDeviceProfileManager)).Error("Can not parse platform type: " + content);
            return PlatformType.Unknown;
        }

        /// <summary>
        /// Exact match against each RuntimeType description, with the same null and no-match
        /// handling as the other Parse helpers.
        /// </summary>
        private static RuntimeType ParseRuntimeTypeFrom(string content)
        {
            if (content == null)
            {
                return RuntimeType.Unknown;
            }

            foreach (var runtimeTypeEnum in (RuntimeType[])Enum.GetValues(typeof(RuntimeType)))
            {
                if (runtimeTypeEnum.GetDescription().Equals(content))
                {
                    return runtimeTypeEnum;
                }
            }
            Logger.GetInstance(typeof(DefaultDeviceProfileManager)).Error("Can not parse runtime type: " + content);
            return RuntimeType.Unknown;
        }

        /// <summary>
        /// Blocking form of SendDeviceProfileToUriAsync. It rebuilds the body on each pass, returns
        /// at once on Ok, NetworkError, ServerError or a missing request, and gives Unknown after
        /// the passes run out.
        /// </summary>
        private static ServiceManagerFactory.ResultStatus SendDeviceProfileToUri(AccountProxy accountProxy, Uri uri, DeviceProfile deviceProfile)
        {
            var remainingRetryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            while (remainingRetryCount >= 0)
            {
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    remainingRetryCount--;
                    continue;
                }

                var request = accountProxy.GetServiceRequest(uri);
                if (request == null)
                {
                    return ServiceManagerFactory.ResultStatus.InvalidUri;
                }

                var response = request.SetVerb("POST")
                                      .SetBody(GetSendDeviceProfileBody(deviceProfile))
                                      .SetContentType("application/json")
                                      .Process();
                content = response.Content;
                
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    return ServiceManagerFactory.ResultStatus.Ok;
                }

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return ServiceManagerFactory.ResultStatus.NetworkError;
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return ServiceManagerFactory.ResultStatus.ServerError;
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                remainingRetryCount--;
            }
            Logger.GetInstance(typeof(DefaultDeviceProfileManager)).Error("Unexpected response: " + content);
            return ServiceManagerFactory.ResultStatus.Unknown;
        }
    }
}
