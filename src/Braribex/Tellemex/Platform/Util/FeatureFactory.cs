using System;
using System.Collections.Generic;

namespace Braribex.Tellemex.Platform.Util
{
    /// <summary>
    /// Base for feature-set providers. Subclasses supply OnGetFeatures and need a public
    /// parameterless constructor to be created through GetInstance; one instance per type is cached
    /// for the life of the process.
    /// </summary>
    internal abstract class FeatureFactory
    {
        // To Override: gets the features
        protected abstract Features OnGetFeatures();

        /// <summary>
        /// Changes only which type the parameterless GetInstance resolves from now on. Instances
        /// already cached for other types stay in the cache and are still returned for those types.
        /// </summary>
        public static void Register<T>()
            where T : FeatureFactory
        {
            _defaultType = typeof(T);
            Braribex.Vita.Core.Log.Logger.GetInstance(typeof(FeatureFactory)).Info("Registered default country setting factory type to " + _defaultType, "Register");
        }

        /// <summary>
        /// Resolves the type last passed to Register, or DefaultFeatureFactory if Register was
        /// never called. This method never throws: any failure is logged and replaced by a new,
        /// uncached DefaultFeatureFactory.
        /// </summary>
        public static FeatureFactory GetInstance()
        {
            FeatureFactory instance;
            try
            {
                instance = DoGetInstance(_defaultType);
            }
            catch (Exception e)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(FeatureFactory)).Fatal("Instance initialization error " + e, "GetInstance");
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(FeatureFactory)).Info("Initializing " + typeof(DefaultFeatureFactory).FullName + "...", "GetInstance");

                instance = new DefaultFeatureFactory();
            }

            return instance;
        }

        /// <summary>
        /// Same as GetInstance() but for an explicit type, independent of the registered default.
        /// Failures also fall back to an uncached DefaultFeatureFactory.
        /// </summary>
        public static FeatureFactory GetInstance<T>()
            where T : FeatureFactory
        {
            FeatureFactory instance;
            try
            {
                instance = DoGetInstance(typeof(T));
            }
            catch (Exception e)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(FeatureFactory)).Fatal("Instance initialization error " + e, "GetInstance");
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(FeatureFactory)).Info("Initializing " + typeof(DefaultFeatureFactory).FullName + "...", "GetInstance");

                instance = new DefaultFeatureFactory();
            }
            return instance;
        }

        /// <summary>
        /// Creates or returns the cached factory for a type. A null type throws ArgumentException;
        /// GetInstance catches it and hands out an uncached DefaultFeatureFactory instead. The
        /// cache key is the type's full name plus "_", so two types with the same full name from
        /// different assemblies share one entry.
        /// </summary>
        private static FeatureFactory DoGetInstance(Type type)
        {
            if (type == null)
            {
                throw new ArgumentException("Invalid arguments to get feature factory instance");
            }

            string instanceKey = type.FullName + "_";

            FeatureFactory instance = null;

            lock (InstancesLock)
            {
                if (Instances.ContainsKey(instanceKey))
                {
                    instance = Instances[instanceKey];
                }
            }

            if (instance == null)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(FeatureFactory)).Info("Initializing " + instanceKey + "...", "DoGetInstance");
                // Only a public parameterless constructor is found. A type without one, including
                // an abstract type whose constructor is protected, yields null here and falls
                // through to the default factory below.
                var constructorInfo = type.GetConstructor(new Type[0]);
                if (constructorInfo != null)
                {
                    // An exception thrown by the constructor is not caught here. It reaches
                    // GetInstance, which logs it as Fatal and returns a fresh
                    // DefaultFeatureFactory without caching it.
                    instance = (FeatureFactory)constructorInfo.Invoke(new object[0]);
                }
            }

            // Reached when the type has no usable constructor. The DefaultFeatureFactory created
            // here is stored under the requested type's key, so later calls for that type get the
            // same default instance and never retry construction.
            if (instance == null)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(FeatureFactory)).Info("Initializing " + typeof(DefaultFeatureFactory).FullName + "...", "DoGetInstance");
                instance = new DefaultFeatureFactory();
            }

            lock (InstancesLock)
            {
                // If two callers build an instance for the same key at the same time, only the
                // first one added is kept in the cache. The other caller still returns the
                // instance it built itself.
                if (!Instances.ContainsKey(instanceKey))
                {
                    Instances.Add(instanceKey, instance);
                }
            }

            return instance;
        }

        /// <summary>
        /// Exceptions from OnGetFeatures are logged and swallowed, so callers must handle a null
        /// result as well as whatever the override returns.
        /// </summary>
        public Features GetFeatures()
        {
            Features features = null;
            try
            {
                features = OnGetFeatures();
            }
            catch (Exception e)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(FeatureFactory)).Error(e.ToString(), "GetFeatures");
            }
            return features;
        }

        /// <summary>
        /// Process-wide static settings with no locking. Setters follow two patterns.
        /// Reset-then-accept setters restore the default first, so an invalid value also erases any
        /// earlier custom value. Accept-if-valid setters only assign valid values, so an invalid
        /// value leaves the previous one in place. Check which pattern a property uses before
        /// relying on either behaviour.
        /// </summary>
        public class Internal
        {
            private const bool DefaultSteamVR32BitProcessLaunchFirst = false;

            private const bool DefaultSteamVRExecutableLaunchFirst = false;

            private const bool DefaultSteamVRMonitorLaunchFirst = false;

            /// <summary>
            /// Plain auto-properties with no validation; they start as false.
            /// </summary>
            public static bool SteamVR32BitProcessLaunchFirst { get; set; } = DefaultSteamVR32BitProcessLaunchFirst;

            public static bool SteamVRExecutableLaunchFirst { get; set; } = DefaultSteamVRExecutableLaunchFirst;

            public static bool SteamVRMonitorLaunchFirst { get; set; } = DefaultSteamVRMonitorLaunchFirst;

            #region Advertisement Service Fields

            private const int DefaultAdvertisementAdsConnectionRetryCount = 2;

            private const int DefaultAdvertisementAdsConnectionRetryIntervalInSec = 2;

            private const string DefaultAdvertisementAdsBaseUri = "https://ads.vrplatform.example";

            private static int _advertisementAdsConnectionRetryCount = DefaultAdvertisementAdsConnectionRetryCount;

            private static int _advertisementAdsConnectionRetryIntervalInSec = DefaultAdvertisementAdsConnectionRetryIntervalInSec;

            private static string _advertisementAdsBaseUri = DefaultAdvertisementAdsBaseUri;

            #endregion

            #region Auth Service Fields

            private const string DefaultAuthAccessTokenUri = "https://login.vrplatform.example/$SS$/Services/OAuth/Token";

            private const string DefaultAuthAuthorizationUri = "https://login.vrplatform.example/SS/api/gateway/v1/desktop/infinity";

            private const string DefaultAuthLegacyAuthorizationUri = "https://login.vrplatform.example/$SS$/Services/OAuth/Authorize";

            private const string DefaultAuthTokenInfoUri = "https://login.vrplatform.example/$SS$/Services/OAuth/VerifyToken";

            private const string DefaultAuthTokenInfoUriV2 = "https://login.vrplatform.example/SS/api/oauth/v2/verify-token";

            private static string _authAccessTokenUri = DefaultAuthAccessTokenUri;

            private static string _authAuthorizationUri = DefaultAuthAuthorizationUri;

            private static string _authLegacyAuthorizationUri = DefaultAuthLegacyAuthorizationUri;

            private static string _authTokenInfoUri = DefaultAuthTokenInfoUri;

            private static string _authTokenInfoUriV2 = DefaultAuthTokenInfoUriV2;

            #endregion

            #region Client Profile Fields

            private const string DefaultClientProfileUri = "https://catalog.vrplatform.example/api/dmvr/v1/profile-tag";

            private const int DefaultClientProfileConnectionRetryCount = 2;

            private const int DefaultClientProfileConnectionRetryIntervalInSec = 2;

            /// <summary>
            /// 1000 * 60 * 60 * 24 = 86,400,000 ms. The valid times are int, so no lifetime can
            /// exceed int.MaxValue, about 24.8 days; a larger constant expression fails to compile.
            /// </summary>
            private const int DefaultClientProfileValidTimeInMilli = 1000 * 60 * 60 * 24; // 24 h

            private static string _clientProfileUri = DefaultClientProfileUri;

            private static int _clientProfileConnectionRetryCount = DefaultClientProfileConnectionRetryCount;

            private static int _clientProfileConnectionRetryIntervalInSec = DefaultClientProfileConnectionRetryIntervalInSec;

            private static int _clientProfileValidTimeInMilli = DefaultClientProfileValidTimeInMilli;

            #endregion

            #region Diagnostics Steam Fields

            private const int DefaultDiagnosticsSteamHeaderImageValidTimeInMilli = 1000 * 60 * 60 * 24; // 24 * 60 * 60 * 1000, 24 h

            private static int _diagnosticsSteamHeaderImageValidTimeInMilli = DefaultDiagnosticsSteamHeaderImageValidTimeInMilli;
            #endregion

            #region Event Service Fields

            private const string DefaultEventServiceEventBaseUri = "https://catalog.vrplatform.example";

            private const int DefaultEventServiceEventConnectionRetryCount = 2;

            private const int DefaultEventServiceEventConnectionRetryIntervalInSec = 2;

            /// <summary>
            /// A JSON object holding an empty list. The setter checks only that a replacement is
            /// non-blank, not that it is valid JSON.
            /// </summary>
            private const string DefaultEventServiceEventDefaultChannelListJsonString = "{\"list\":[]}";

            /// <summary>
            /// 1000 * 60 * 30 = 1,800,000 ms.
            /// </summary>
            private const int DefaultEventEventSessionValidTimeInMilli = 1000 * 60 * 30; // 30 min

            private static string _eventServiceEventBaseUri = DefaultEventServiceEventBaseUri;

            private static int _eventServiceEventConnectionRetryCount = DefaultEventServiceEventConnectionRetryCount;

            private static int _eventServiceEventConnectionRetryIntervalInSec = DefaultEventServiceEventConnectionRetryIntervalInSec;

            private static string _eventServiceEventDefaultChannelListJsonString = DefaultEventServiceEventDefaultChannelListJsonString;

            private static int _eventEventSessionValidTimeInMilli = DefaultEventEventSessionValidTimeInMilli; // 30 min
            #endregion

            #region Net Service Fields

            private const string DefaultNetGeoIpUri = "https://catalog.vrplatform.example/api/whoami/v1/ip";

            private const string DefaultNetGeoLocationUri = "https://catalog.vrplatform.example/api/whichcountry/v1/headeronly";

            private const string DefaultNetNetworkTimeUri = "http://catalog.vrplatform.example/api/whattime/v1/json";

            private static string _netGeoIpUri = DefaultNetGeoIpUri;

            private static string _netGeoLocationUri = DefaultNetGeoLocationUri;

            private static string _netNetworkTimeUri = DefaultNetNetworkTimeUri;
            #endregion

            #region Identity Service Fields

            private const int DefaultIdentityAccountMetadataConnectionRetryCount = 2;

            private const int DefaultIdentityAccountMetadataConnectionRetryIntervalInSec = 2;

            private const int DefaultIdentityAccountMetadataValidTimeInMilli = 1000 * 60 * 60 * 24; // 24 h

            private const string DefaultIdentityAccountMetadataUri = "https://login.vrplatform.example/$SS$/Services/Accounts/v2/Me/Metadata";

            private static int _identityAccountMetadataConnectionRetryCount = DefaultIdentityAccountMetadataConnectionRetryCount;

            private static int _identityAccountMetadataConnectionRetryIntervalInSec = DefaultIdentityAccountMetadataConnectionRetryIntervalInSec;

            private static int _identityAccountMetadataValidTimeInMilli = DefaultIdentityAccountMetadataValidTimeInMilli;

            private static string _identityAccountMetadataUri = DefaultIdentityAccountMetadataUri;

            private const string DefaultIdentityAccountProfileBaseUri = "https://people.vrplatform.example/SS/";

            private const int DefaultIdentityAccountProfileConnectionRetryCount = 2;

            private const int DefaultIdentityAccountProfileConnectionRetryIntervalInSec = 2;

            private const int DefaultIdentityAccountProfileValidTimeInMilli = 1000 * 60 * 60 * 24; // 24 h

            private static string _identityAccountProfileBaseUri = DefaultIdentityAccountProfileBaseUri;

            private static int _identityAccountProfileConnectionRetryCount = DefaultIdentityAccountProfileConnectionRetryCount;

            private static int _identityAccountProfileConnectionRetryIntervalInSec = DefaultIdentityAccountProfileConnectionRetryIntervalInSec;

            private static int _identityAccountProfileValidTimeInMilli = DefaultIdentityAccountProfileValidTimeInMilli;

            private const int DefaultIdentityAccountPublicIdConnectionRetryCount = 2;

            private const int DefaultIdentityAccountPublicIdConnectionRetryIntervalInSec = 2;

            private const string DefaultIdentityAccountPublicIdUri = "https://login.vrplatform.example/SS/api/user-identity/v1/user-id";

            private const int DefaultIdentityAccountPublicIdValidTimeInMilli = 1000 * 60 * 60 * 24; // 24 h

            private static int _identityAccountPublicIdConnectionRetryCount = DefaultIdentityAccountPublicIdConnectionRetryCount;

            private static int _identityAccountPublicIdConnectionRetryIntervalInSec = DefaultIdentityAccountPublicIdConnectionRetryIntervalInSec;

            private static string _identityAccountPublicIdUri = DefaultIdentityAccountPublicIdUri;

            private static int _identityAccountPublicIdValidTimeInMilli = DefaultIdentityAccountPublicIdValidTimeInMilli;


            private const string DefaultIdentityDeviceProfileBaseUri = "https://login.vrplatform.example/";

            private const int DefaultIdentityDeviceProfileConnectionRetryCount = 2;

            private const int DefaultIdentityDeviceProfileConnectionRetryIntervalInSec = 2;

            private static string _identityDeviceProfileBaseUri = DefaultIdentityDeviceProfileBaseUri;

            private static int _identityDeviceProfileConnectionRetryCount = DefaultIdentityDeviceProfileConnectionRetryCount;

            private static int _identityDeviceProfileConnectionRetryIntervalInSec = DefaultIdentityDeviceProfileConnectionRetryIntervalInSec;


            private const string DefaultIdentityLogoutUri = "https://login.vrplatform.example/logout";

            private static string _identityLogoutUri = DefaultIdentityLogoutUri;

            private const int DefaultIdentityMaxTokenCheckIntervalInMilli = 600000;

            private const int DefaultIdentityMinTokenCheckIntervalInMilli = 10000;

            private static int _identityMaxTokenCheckIntervalInMilli = DefaultIdentityMaxTokenCheckIntervalInMilli;

            private static int _identityMinTokenCheckIntervalInMilli = DefaultIdentityMinTokenCheckIntervalInMilli;

            /// <summary>
            /// The two token check bounds are validated against each other's current value, so
            /// assignment order matters. After the maximum is lowered to 20000, setting the minimum
            /// to 30000 is rejected and the minimum falls back to 10000. After the minimum is
            /// raised to 300000, setting the maximum to 200000 is rejected and the maximum falls
            /// back to 600000.
            /// </summary>
            public static int IdentityMaxTokenCheckIntervalInMilli
            {
                get
                {
                    return _identityMaxTokenCheckIntervalInMilli;
                }
                set
                {
                    _identityMaxTokenCheckIntervalInMilli = DefaultIdentityMaxTokenCheckIntervalInMilli;
                    if (value > _identityMinTokenCheckIntervalInMilli && value < _identityMaxTokenCheckIntervalInMilli)
                    {
                        _identityMaxTokenCheckIntervalInMilli = value;
                    }
                }
            }

            public static int IdentityMinTokenCheckIntervalInMilli
            {
                get
                {
                    return _identityMinTokenCheckIntervalInMilli;
                }
                set
                {
                    _identityMinTokenCheckIntervalInMilli = DefaultIdentityMinTokenCheckIntervalInMilli;
                    if (value > _identityMinTokenCheckIntervalInMilli && value < _identityMaxTokenCheckIntervalInMilli)
                    {
                        _identityMinTokenCheckIntervalInMilli = value;
                    }
                }
            }


            /// <summary>
            /// Range bounds for IdentityNumberBetweenOneToTenThousand. The getters below return
            /// these constants, so the range cannot be changed at runtime.
            /// </summary>
            private const int DefaultIdentityMaxNumberBetweenOneToTenThousand = 9000;

            private const int DefaultIdentityMinNumberBetweenOneToTenThousand = 10;

            private const int DefaultIdentityNumberBetweenOneToTenThousand = 5000;

            private static int _identityNumberBetweenOneToTenThousand = DefaultIdentityNumberBetweenOneToTenThousand;

            public static int IdentityMaxNumberBetweenOneToTenThousand
            {
                get
                {
                    return DefaultIdentityMaxNumberBetweenOneToTenThousand;
                }
            }

            public static int IdentityMinNumberBetweenOneToTenThousand
            {
                get
                {
                    return DefaultIdentityMinNumberBetweenOneToTenThousand;
                }
            }

            public static int IdentityNumberBetweenOneToTenThousand
            {
                get
                {
                    return _identityNumberBetweenOneToTenThousand;
                }
                // Inclusive range [10, 9000]; any other value resets to 5000 instead of keeping
                // the previous value. Example: 9000 is stored, 9001 gives 5000.
                set
                {
                    _identityNumberBetweenOneToTenThousand = DefaultIdentityNumberBetweenOneToTenThousand;
                    if (value >= IdentityMinNumberBetweenOneToTenThousand && value <= IdentityMaxNumberBetweenOneToTenThousand)
                    {
                        _identityNumberBetweenOneToTenThousand = value;
                    }
                }
            }

            private const string DefaultIdentityWebCookiesUri = "https://login.vrplatform.example";

            private static string _identityWebCookiesUri = DefaultIdentityWebCookiesUri;
            #endregion

            #region Partner_Utomik Service Fields

            private const int DefaultPartnerUtomikContentValidTimeInMilli = 1000 * 60 * 30; // 30 min

            private const int DefaultPartnerUtomikConnectionRetryCount = 2;

            private const int DefaultPartnerUtomikConnectionRetryIntervalInSec = 2;

            private static int _partnerUtomikContentValidTimeInMilli = DefaultPartnerUtomikContentValidTimeInMilli;

            private static int _partnerUtomikConnectionRetryCount = DefaultPartnerUtomikConnectionRetryCount;

            private static int _partnerUtomikConnectionRetryIntervalInSec = DefaultPartnerUtomikConnectionRetryIntervalInSec;
            #endregion

            #region Store CMS Service Fields

            /// <summary>
            /// 1000 * 60 * 60 * 24 * 2 = 172,800,000 ms, still below int.MaxValue (2,147,483,647).
            /// </summary>
            private const int DefaultStoreCmsValidTimeInMilli = 1000 * 60 * 60 * 24 * 2; // 48 h

            private const string DefaultStoreCmsBaseUri = "https://catalog.vrplatform.example";

            private const int DefaultStoreCmsConnectionRetryCount = 2;

            private const int DefaultStoreCmsConnectionRetryIntervalInSec = 2;

            /// <summary>
            /// Appended to a base URI with any trailing '/' removed, so it must keep its leading
            /// '/'.
            /// </summary>
            private const string StoreCmsBetaContentChannelUriPath = "/api/cms-app/v3/private-beta/app/a";

            private const string StoreCmsReleaseContentChannelUriPath = "/api/cms/v4/products/a/all";

            private const int DefaultStoreCmsContentValidTimeInMilli = 1000 * 60 * 60 * 24; // 24 h

            /// <summary>
            /// Stored preset behind the read-only StoreCmsConnectionRetryCount, which may still be
            /// overridden by config. A negative value is ignored and the previous value kept.
            /// </summary>
            public static int PresetStoreCmsConnectionRetryCount
            {
                get
                {
                    return _storeCmsConnectionRetryCount;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeCmsConnectionRetryCount = value;
                    }
                }
            }

            /// <summary>
            /// Stored preset behind StoreCmsConnectionRetryIntervalInSec. A negative value is
            /// ignored and the previous value kept.
            /// </summary>
            public static int PresetStoreCmsConnectionRetryIntervalInSec
            {
                get
                {
                    return _storeCmsConnectionRetryIntervalInSec;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeCmsConnectionRetryIntervalInSec = value;
                    }
                }
            }

            private static string _storeCmsBaseUri = DefaultStoreCmsBaseUri;

            private static int _storeCmsConnectionRetryCount = DefaultStoreCmsConnectionRetryCount;

            private static int _storeCmsConnectionRetryIntervalInSec = DefaultStoreCmsConnectionRetryIntervalInSec;

            private static int _storeCmsContentValidTimeInMilli = DefaultStoreCmsContentValidTimeInMilli;

            private static int _storeCmsValidTimeInMilli = DefaultStoreCmsValidTimeInMilli;
            #endregion

            #region Store CMS User Service Fields

            private const string DefaultStoreCmsUserBaseUri = "https://catalog.vrplatform.example";

            private const int DefaultStoreCmsUserConnectionRetryCount = 2;

            private const int DefaultStoreCmsUserConnectionRetryIntervalInSec = 2;

            private static string _storeCmsUserBaseUri = DefaultStoreCmsUserBaseUri;

            private static int _storeCmsUserConnectionRetryCount = DefaultStoreCmsUserConnectionRetryCount;

            private static int _storeCmsUserConnectionRetryIntervalInSec = DefaultStoreCmsUserConnectionRetryIntervalInSec;
            #endregion

            #region Store Content Consent Service Fields

            private const string DefaultStoreContentConsentBaseUri = "https://catalog.vrplatform.example";

            private const int DefaultStoreContentConsentConnectionRetryCount = 2;

            private const int DefaultStoreContentConsentConnectionRetryIntervalInSec = 2;

            private const int DefaultStoreContentConsentValidTimeInMilli = 1000 * 60 * 60 * 24 * 2; // 48 h

            private static string _storeContentConsentBaseUri = DefaultStoreContentConsentBaseUri;

            private static int _storeContentConsentConnectionRetryCount = DefaultStoreContentConsentConnectionRetryCount;

            private static int _storeContentConsentConnectionRetryIntervalInSec = DefaultStoreContentConsentConnectionRetryIntervalInSec;

            private static int _storeContentConsentValidTimeInMilli = DefaultStoreContentConsentValidTimeInMilli;
            #endregion

            #region Store Country Settings Service Fields

            private const int DefaultStoreCountrySettingsConnectionRetryCount = 2;

            private const int DefaultStoreCountrySettingsConnectionRetryIntervalInSec = 2;

            private const string DefaultStoreCountrySettingsCountryNameListUri = "https://catalog.vrplatform.example/api/cntysettings/v1/cntynames/";

            /// <summary>
            /// {0} is the lookup argument. The setter does not check that a replacement still
            /// contains the placeholder.
            /// </summary>
            private const string DefaultStoreCountrySettingsLookupUriTemplate = "https://catalog.vrplatform.example/api/cntysettings/v1/find/{0}";

            private const string DefaultStoreCountrySettingsRegisterUri = "https://catalog.vrplatform.example/api/cntysettings/v1/register";

            private const string DefaultStoreCountrySettingsSupportedListUri = "https://catalog.vrplatform.example/api/cntysettings/v1/cnty/list";

            private const int DefaultStoreCountrySettingsValidTimeInMilli = 1000 * 60 * 60 * 24; // 24 h

            private static string _storeCountrySettingsLookupUriTemplate = DefaultStoreCountrySettingsLookupUriTemplate;

            private static string _storeCountrySettingsCountryNameListUri = DefaultStoreCountrySettingsCountryNameListUri;

            private static string _storeCountrySettingsRegisterUri = DefaultStoreCountrySettingsRegisterUri;

            private static string _storeCountrySettingsSupportedListUri = DefaultStoreCountrySettingsSupportedListUri;

            private static int _storeCountrySettingsConnectionRetryCount = DefaultStoreCountrySettingsConnectionRetryCount;

            private static int _storeCountrySettingsConnectionRetryIntervalInSec = DefaultStoreCountrySettingsConnectionRetryIntervalInSec;

            private static int _storeCountrySettingsValidTimeInMilli = DefaultStoreCountrySettingsValidTimeInMilli;
            #endregion

            #region Store Drm Service Fields

            private const string DefaultStoreDrmBaseUri = "https://catalog.vrplatform.example";

            private const int DefaultStoreDrmConnectionRetryCount = 2;

            private const int DefaultStoreDrmConnectionRetryIntervalInSec = 2;

            private static string _storeDrmBaseUri = DefaultStoreDrmBaseUri;

            private static int _storeDrmConnectionRetryCount = DefaultStoreDrmConnectionRetryCount;

            private static int _storeDrmConnectionRetryIntervalInSec = DefaultStoreDrmConnectionRetryIntervalInSec;
            #endregion

            #region Store Download Service Fields

            private const string DefaultStoreDownloadFileBaseUri = "https://catalog.vrplatform.example";

            private const int DefaultStoreDownloadFileConnectionRetryCount = 2;

            private const int DefaultStoreDownloadFileConnectionRetryIntervalInSec = 2;

            private static string _storeDownloadFileBaseUri = DefaultStoreDownloadFileBaseUri;

            private static int _storeDownloadFileConnectionRetryCount = DefaultStoreDownloadFileConnectionRetryCount;

            private static int _storeDownloadFileConnectionRetryIntervalInSec = DefaultStoreDownloadFileConnectionRetryIntervalInSec;

            private const int DefaultStoreDownloadPlainHttpBpsWarmUpInSec = 5;

            /// <summary>
            /// 768 * 1024 = 786432.
            /// </summary>
            private const long DefaultStoreDownloadPlainHttpBufferSizeInBytes = 786432; // 786432 b / 768 kb

            /// <summary>
            /// 10 * 1024 * 1024 = 10485760. That is about 13.3 times the buffer size, so a chunk is
            /// not a whole number of buffers.
            /// </summary>
            private const long DefaultStoreDownloadPlainHttpChunkSizeInBytes = 10485760; // 10485760 b / 10 mb

            private const int DefaultStoreDownloadPlainHttpFileOrder = 3;

            private const int DefaultStoreDownloadPlainHttpMaxRetryCount = 2;

            private const int DefaultStoreDownloadPlainHttpParallelCount = 8;

            private static int _storeDownloadPlainHttpBpsWarmUpInSec = DefaultStoreDownloadPlainHttpBpsWarmUpInSec;

            private static long _storeDownloadPlainHttpBufferSizeInBytes = DefaultStoreDownloadPlainHttpBufferSizeInBytes;

            private static long _storeDownloadPlainHttpChunkSizeInBytes = DefaultStoreDownloadPlainHttpChunkSizeInBytes;

            private static int _storeDownloadPlainHttpFileOrder = DefaultStoreDownloadPlainHttpFileOrder;

            private static int _storeDownloadPlainHttpMaxRetryCount = DefaultStoreDownloadPlainHttpMaxRetryCount;

            private static int _storeDownloadPlainHttpParallelCount = DefaultStoreDownloadPlainHttpParallelCount;


            private const string DefaultStoreDownloadNetMethodBetaUri = "https://catalog.vrplatform.example/api/netmethod/v1/pcclientbeta";

            private const string DefaultStoreDownloadNetMethodBetaV2Uri = "https://catalog.vrplatform.example/api/netmethod/v2/pcclientbeta";

            private const int DefaultStoreDownloadNetMethodConnectionRetryCount = 2;

            private const int DefaultStoreDownloadNetMethodConnectionRetryIntervalInSec = 2;

            private const string DefaultStoreDownloadNetMethodUri = "https://catalog.vrplatform.example/api/netmethod/v1/pcclient";

            private const string DefaultStoreDownloadNetMethodV2Uri = "https://catalog.vrplatform.example/api/netmethod/v2/pcclient";

            /// <summary>
            /// 21600 s = 6 * 60 * 60. Stored as double, unlike the int settings around it.
            /// </summary>
            private const double DefaultStoreDownloadHttpClientTimeoutInSec = 21600; // 21600 sec / 6 h

            private static string _storeDownloadNetMethodBetaUri = DefaultStoreDownloadNetMethodBetaUri;

            private static string _storeDownloadNetMethodBetaV2Uri = DefaultStoreDownloadNetMethodBetaV2Uri;

            private static int _storeDownloadNetMethodConnectionRetryCount = DefaultStoreDownloadNetMethodConnectionRetryCount;

            private static int _storeDownloadNetMethodConnectionRetryIntervalInSec = DefaultStoreDownloadNetMethodConnectionRetryIntervalInSec;

            private static string _storeDownloadNetMethodUri = DefaultStoreDownloadNetMethodUri;

            private static string _storeDownloadNetMethodV2Uri = DefaultStoreDownloadNetMethodV2Uri;

            private static double _storeDownloadHttpClientTimeoutInSec = DefaultStoreDownloadHttpClientTimeoutInSec;


            private const string DefaultStoreDownloadUpdateV2BaseUriForSingleApp = "https://catalog.vrplatform.example";

            private static string _storeDownloadUpdateV2BaseUriForSingleApp = DefaultStoreDownloadUpdateV2BaseUriForSingleApp;

            private const string DefaultStoreDownloadUpdateV3BaseUri = "https://catalog.vrplatform.example";

            private static string _storeDownloadUpdateV3BaseUri = DefaultStoreDownloadUpdateV3BaseUri;

            private const int DefaultStoreDownloadSource = 0;

            private const int DefaultStoreDownloadUnzipParallelCount = 1;

            private const int DefaultStoreDownloadMergeParallelCount = 1;

            private const int DefaultStoreDownloadHashCheckParallelCount = 1;

            private const int DefaultStoreDownloadPerBufferDownloadedSleepIntervalMs = 10;

            private const int DefaultStoreDownloadPerFileHashCheckSleepIntervalMs = 10;

            private const int DefaultStoreDownloadPerBufferDecompressSleepIntervalMs = 10;

            private const int DefaultStoreDownloadPerFileDecompressSleepIntervalMs = 10;

            private static int _storeDownloadSource = DefaultStoreDownloadSource;

            private static int _storeDownloadUnzipParallelCount = DefaultStoreDownloadUnzipParallelCount;

            private static int _storeDownloadMergeParallelCount = DefaultStoreDownloadMergeParallelCount;

            private static int _storeDownloadHashCheckParallelCount = DefaultStoreDownloadHashCheckParallelCount;

            private static int _storeDownloadPerBufferDownloadedSleepIntervalMs = DefaultStoreDownloadPerBufferDownloadedSleepIntervalMs;

            private static int _storeDownloadPerFileHashCheckSleepIntervalMs = DefaultStoreDownloadPerFileHashCheckSleepIntervalMs;

            private static int _storeDownloadPerBufferDecompressSleepIntervalMs = DefaultStoreDownloadPerBufferDecompressSleepIntervalMs;

            private static int _storeDownloadPerFileDecompressSleepIntervalMs = DefaultStoreDownloadPerFileDecompressSleepIntervalMs;
            #endregion

            #region Store Installs Service Fields

            private const string DefaultStoreInstallsBaseUri = "https://catalog.vrplatform.example";

            private const int DefaultStoreInstallsConnectionRetryCount = 2;

            private const int DefaultStoreInstallsConnectionRetryIntervalInSec = 2;

            private static string _storeInstallsBaseUri = DefaultStoreInstallsBaseUri;

            private static int _storeInstallsConnectionRetryCount = DefaultStoreInstallsConnectionRetryCount;

            private static int _storeInstallsConnectionRetryIntervalInSec = DefaultStoreInstallsConnectionRetryIntervalInSec;
            #endregion

            #region Store Ironhide Service Fields

            private const string DefaultStoreIronhideBaseUri = "https://catalog.vrplatform.example";

            private const int DefaultStoreIronhideConnectionRetryCount = 2;

            private const int DefaultStoreIronhideConnectionRetryIntervalInSec = 2;

            private static string _storeIronhideBaseUri = DefaultStoreIronhideBaseUri;

            private static int _storeIronhideConnectionRetryCount = DefaultStoreIronhideConnectionRetryCount;

            private static int _storeIronhideConnectionRetryIntervalInSec = DefaultStoreIronhideConnectionRetryIntervalInSec;
            #endregion

            #region Store Notification Service Fields

            private const string DefaultStoreNotificationBaseUri = "https://catalog.vrplatform.example";

            private const int DefaultStoreNotificationConnectionRetryCount = 2;

            private const int DefaultStoreNotificationConnectionRetryIntervalInSec = 2;

            private static string _storeNotificationBaseUri = DefaultStoreNotificationBaseUri;

            private static int _storeNotificationConnectionRetryCount = DefaultStoreNotificationConnectionRetryCount;

            private static int _storeNotificationConnectionRetryIntervalInSec = DefaultStoreNotificationConnectionRetryIntervalInSec;
            #endregion

            #region Store Optimusprime Service Fields

            private const string DefaultStoreOptimusprimeBaseUri = "https://catalog.vrplatform.example";

            private const int DefaultStoreOptimusprimeConnectionRetryCount = 2;

            private const int DefaultStoreOptimusprimeConnectionRetryIntervalInSec = 2;

            private static string _storeOptimusprimeBaseUri = DefaultStoreOptimusprimeBaseUri;

            private static int _storeOptimusprimeConnectionRetryCount = DefaultStoreOptimusprimeConnectionRetryCount;

            private static int _storeOptimusprimeConnectionRetryIntervalInSec = DefaultStoreOptimusprimeConnectionRetryIntervalInSec;
            #endregion

            #region Store Order Service Fields

            private const string DefaultStoreOrderBaseUri = "https://catalog.vrplatform.example";

            private const int DefaultStoreOrderConnectionRetryCount = 2;

            private const int DefaultStoreOrderConnectionRetryIntervalInSec = 2;

            private static string _storeOrderBaseUri = DefaultStoreOrderBaseUri;

            private static int _storeOrderConnectionRetryCount = DefaultStoreOrderConnectionRetryCount;

            private static int _storeOrderConnectionRetryIntervalInSec = DefaultStoreOrderConnectionRetryIntervalInSec;
            #endregion

            #region Store Partner Service Fields

            private const string DefaultStorePartnerBaseUri = "https://catalog.vrplatform.example";

            private const int DefaultStorePartnerConnectionRetryCount = 2;

            private const int DefaultStorePartnerConnectionRetryIntervalInSec = 2;

            private static string _storePartnerBaseUri = DefaultStorePartnerBaseUri;

            private static int _storePartnerConnectionRetryCount = DefaultStorePartnerConnectionRetryCount;

            private static int _storePartnerConnectionRetryIntervalInSec = DefaultStorePartnerConnectionRetryIntervalInSec;
            #endregion

            #region Store Payment Service Fields

            private const string DefaultStorePaymentBaseUri = "https://catalog.vrplatform.example";

            private const int DefaultStorePaymentConnectionRetryCount = 2;

            private const int DefaultStorePaymentConnectionRetryIntervalInSec = 2;

            private static string _storePaymentBaseUri = DefaultStorePaymentBaseUri;

            private static int _storePaymentConnectionRetryCount = DefaultStorePaymentConnectionRetryCount;

            private static int _storePaymentConnectionRetryIntervalInSec = DefaultStorePaymentConnectionRetryIntervalInSec;
            #endregion

            #region Store Playtime Service Fields

            private const string DefaultStorePlaytimeBaseUri = "https://catalog.vrplatform.example";

            private const int DefaultStorePlaytimeConnectionRetryCount = 2;

            private const int DefaultStorePlaytimeConnectionRetryIntervalInSec = 2;

            private static string _storePlaytimeBaseUri = DefaultStorePlaytimeBaseUri;

            private static int _storePlaytimeConnectionRetryCount = DefaultStorePlaytimeConnectionRetryCount;

            private static int _storePlaytimeConnectionRetryIntervalInSec = DefaultStorePlaytimeConnectionRetryIntervalInSec;
            #endregion

            #region Store Policy Service Fields

            private const string DefaultStorePolicyBaseUri = "https://catalog.vrplatform.example";

            private const int DefaultStorePolicyConnectionRetryCount = 2;

            private const int DefaultStorePolicyConnectionRetryIntervalInSec = 2;

            private static string _storePolicyBaseUri = DefaultStorePolicyBaseUri;

            private static int _storePolicyConnectionRetryCount = DefaultStorePolicyConnectionRetryCount;

            private static int _storePolicyConnectionRetryIntervalInSec = DefaultStorePolicyConnectionRetryIntervalInSec;
            #endregion

            #region Store Product Metadata Service Fields

            private const string DefaultStoreProductMetadataBaseUri = "https://catalog.vrplatform.example";

            private const int DefaultStoreProductMetadataConnectionRetryCount = 2;

            private const int DefaultStoreProductMetadataConnectionRetryIntervalInSec = 2;

            private static string _storeProductMetadataBaseUri = DefaultStoreProductMetadataBaseUri;

            private static int _storeProductMetadataConnectionRetryCount = DefaultStoreProductMetadataConnectionRetryCount;

            private static int _storeProductMetadataConnectionRetryIntervalInSec = DefaultStoreProductMetadataConnectionRetryIntervalInSec;
            #endregion

            #region Store Quickpay Service Fields

            private const string DefaultStoreQuickpayBaseUri = "https://catalog.vrplatform.example";

            private const int DefaultStoreQuickpayConnectionRetryCount = 2;

            private const int DefaultStoreQuickpayConnectionRetryIntervalInSec = 2;

            /// <summary>
            /// Default page size 100; only negative values are rejected.
            /// </summary>
            private const int DefaultStoreQuickpayPurchaseOrderListPageSize = 100;

            private static string _storeQuickpayBaseUri = DefaultStoreQuickpayBaseUri;

            private static int _storeQuickpayConnectionRetryCount = DefaultStoreQuickpayConnectionRetryCount;

            private static int _storeQuickpayConnectionRetryIntervalInSec = DefaultStoreQuickpayConnectionRetryIntervalInSec;

            private static int _storeQuickpayPurchaseOrderListPageSize = DefaultStoreQuickpayPurchaseOrderListPageSize;
            #endregion

            #region Store Redeem Service Fields

            private const string DefaultStoreRedeemBaseUri = "https://catalog.vrplatform.example";

            private static string _storeRedeemBaseUri = DefaultStoreRedeemBaseUri;

            /// <summary>
            /// Path template with {0} for the country and {1} for the redeem code; it is combined
            /// with the base URI in GetStoreRedeemPromotionCheckPreholdServiceUriWith.
            /// </summary>
            private const string StoreRedeemPromotionCheckPreholdUriPathTemplate = "/api/redeem/v2/codes?locale=en-US&country={0}&redeemCode={1}";
            #endregion

            #region Store Redeem Promotion Service Fields

            private const string DefaultStoreRedeemPromotionBaseUri = "https://catalog.vrplatform.example";

            private const int DefaultStoreRedeemPromotionConnectionRetryCount = 2;

            private const int DefaultStoreRedeemPromotionConnectionRetryIntervalInSec = 2;

            private static string _storeRedeemPromotionBaseUri = DefaultStoreRedeemPromotionBaseUri;

            private static int _storeRedeemPromotionConnectionRetryCount = DefaultStoreRedeemPromotionConnectionRetryCount;

            private static int _storeRedeemPromotionConnectionRetryIntervalInSec = DefaultStoreRedeemPromotionConnectionRetryIntervalInSec;

            /// <summary>
            /// Placeholders: {0} serial number, {1} type, {2} country code.
            /// </summary>
            private const string StoreRedeemPromotionCheckRegistrationUriPathTemplate = "/api/oculusredeem/v1/registration/check/s/{0}/t/{1}/c/{2}";

            private const string StoreRedeemPromotionMultiRegisterUriPath = "/api/oculusredeem/v1/registration/multiregister";

            private const string StoreRedeemPromotionRegisterUriPath = "/api/oculusredeem/v1/registration/register";
            #endregion

            #region Store Search Service Fields

            private const string DefaultStoreSearchBaseUri = "https://catalog.vrplatform.example";

            private static string _storeSearchBaseUri = DefaultStoreSearchBaseUri;
            #endregion

            #region Store Subscription Service Fields

            private const string DefaultStoreSubscriptionBaseUri = "https://catalog.vrplatform.example";

            private const int DefaultStoreSubscriptionConnectionRetryCount = 2;

            private const int DefaultStoreSubscriptionConnectionRetryIntervalInSec = 2;

            private static string _storeSubscriptionBaseUri = DefaultStoreSubscriptionBaseUri;

            private static int _storeSubscriptionConnectionRetryCount = DefaultStoreSubscriptionConnectionRetryCount;

            /// <summary>
            /// The subscription retry settings below accept zero and keep the previous value on a
            /// negative input.
            /// </summary>
            private static int _storeSubscriptionConnectionRetryIntervalInSec = DefaultStoreSubscriptionConnectionRetryIntervalInSec;

            private const string DefaultStoreSubscriptionGroupIdForPcvrAndAio = "GP-d03c0d14-8a13-4a1a-9504-10879f3c6ae2";

            private static string _storeSubscriptionGroupIdForPcvrAndAio = DefaultStoreSubscriptionGroupIdForPcvrAndAio;

            private const string DefaultStoreSubscriptionGroupIdForAioOnly = "GP-ed8a9287-cc14-4a2f-baad-84c21678dc0e";

            private static string _storeSubscriptionGroupIdForAioOnly = DefaultStoreSubscriptionGroupIdForAioOnly;


            private const string DefaultStoreSubscriptionDispatcherBaseUri = "https://catalog.vrplatform.example";

            private const int DefaultStoreSubscriptionDispatcherConnectionRetryCount = 2;

            private const int DefaultStoreSubscriptionDispatcherConnectionRetryIntervalInSec = 2;

            private const string DefaultStoreSubscriptionDispatcherGroupName = "tellemex";

            private static string _storeSubscriptionDispatcherBaseUri = DefaultStoreSubscriptionDispatcherBaseUri;

            private static int _storeSubscriptionDispatcherConnectionRetryCount = DefaultStoreSubscriptionDispatcherConnectionRetryCount;

            private static int _storeSubscriptionDispatcherConnectionRetryIntervalInSec = DefaultStoreSubscriptionDispatcherConnectionRetryIntervalInSec;

            private static string _storeSubscriptionDispatcherGroupName = DefaultStoreSubscriptionDispatcherGroupName;


            /// <summary>
            /// Default page size 512. The setter rejects only negative values, so no upper bound is
            /// enforced.
            /// </summary>
            private const int DefaultStoreSubscriptionGroupAppListPageSize = 512;

            private static int _storeSubscriptionGroupAppListPageSize = DefaultStoreSubscriptionGroupAppListPageSize;

            private const int DefaultStoreSubscriptionValidTimeInMilli = 1000 * 60 * 60 * 24; // 24 h

            private static int _storeSubscriptionValidTimeInMilli = DefaultStoreSubscriptionValidTimeInMilli;
            #endregion

            #region Store Update Service Fields

            private const string DefaultStoreUpdateBaseUri = "https://catalog.vrplatform.example";

            private const int DefaultStoreUpdateConnectionRetryCount = 2;

            private const int DefaultStoreUpdateConnectionRetryIntervalInSec = 2;

            private const string DefaultStoreUpdateDrmFormat = "InsideSecureWinV2";

            private static string _storeUpdateBaseUri = DefaultStoreUpdateBaseUri;

            private static int _storeUpdateConnectionRetryCount = DefaultStoreUpdateConnectionRetryCount;

            private static int _storeUpdateConnectionRetryIntervalInSec = DefaultStoreUpdateConnectionRetryIntervalInSec;

            private static string _storeUpdateDrmFormat = DefaultStoreUpdateDrmFormat;
            #endregion

            #region Store User Apps Service Fields

            private const string DefaultStoreUserAppsBaseUri = "https://catalog.vrplatform.example";

            private const int DefaultStoreUserAppsConnectionRetryCount = 2;

            private const int DefaultStoreUserAppsConnectionRetryIntervalInSec = 2;

            private static string _storeUserAppsBaseUri = DefaultStoreUserAppsBaseUri;

            private static int _storeUserAppsConnectionRetryCount = DefaultStoreUserAppsConnectionRetryCount;

            private static int _storeUserAppsConnectionRetryIntervalInSec = DefaultStoreUserAppsConnectionRetryIntervalInSec;
            #endregion

            #region Store User Services Fields

            private const string DefaultStoreUserBaseUri = "https://catalog.vrplatform.example";

            private const int DefaultStoreUserConnectionRetryCount = 2;

            private const int DefaultStoreUserConnectionRetryIntervalInSec = 2;

            /// <summary>
            /// Default page size 50, which is also the upper limit the setter enforces.
            /// </summary>
            private const int DefaultStoreUserSearchUserListPageSize = 50;

            private const int DefaultStoreUserGetFriendListPageSize = 50;

            private const int DefaultStoreUserGetSocialEventListPageSize = 50;

            private static string _storeUserBaseUri = DefaultStoreUserBaseUri;

            private static int _storeUserConnectionRetryCount = DefaultStoreUserConnectionRetryCount;

            private static int _storeUserConnectionRetryIntervalInSec = DefaultStoreUserConnectionRetryIntervalInSec;

            private static int _storeUserSearchUserListPageSize = DefaultStoreUserSearchUserListPageSize;

            private static int _storeUserGetFriendListPageSize = DefaultStoreUserGetFriendListPageSize;

            private static int _storeUserGetSocialEventListPageSize = DefaultStoreUserGetSocialEventListPageSize;
            #endregion

            #region Store Tellemex VR Service Fields

            /// <summary>
            /// Request retry count for this service; the setter rejects only negative values.
            /// </summary>
            private const int DefaultTellemexVRRequestRetryCount = 11;

            private const string DefaultStoreTellemexVRAppId = "YOUR_VR_APP_ID";

            private static int _tellemexVRRequestRetryCount = DefaultTellemexVRRequestRetryCount;

            private static string _storeTellemexVRAppId = DefaultStoreTellemexVRAppId;
            #endregion

            #region Utomik Service Fields

            private const string DefaultUsoppBaseUri = "https://catalog.vrplatform.example";

            /// <summary>
            /// Placeholders: {0} package name, {1} package version.
            /// </summary>
            private const string UsoppCheckIfPackageEolUriPath = "/api/usopp/v1/package/{0}/{1}/iseol";

            private static string _usoppBaseUri = DefaultUsoppBaseUri;
            #endregion


            public static System.Uri GetStoreCmsBetaContentServiceUriWith(string presetBaseUri)
            {
                string baseUri = Braribex.Vita.Core.Config.Config.GetInstance().Get("BraribexTellemexPlatformStoreCmsBaseUri", presetBaseUri);
                if (string.IsNullOrWhiteSpace(baseUri))
                {
                    baseUri = StoreCmsBaseUri;
                }
                return new System.Uri(baseUri.TrimEnd('/') + StoreCmsBetaContentChannelUriPath);
            }

            public static System.Uri GetStoreCmsReleaseContentServiceUriWith(string presetBaseUri)
            {
                string baseUri = Braribex.Vita.Core.Config.Config.GetInstance().Get("BraribexTellemexPlatformStoreCmsBaseUri", presetBaseUri);
                if (string.IsNullOrWhiteSpace(baseUri))
                {
                    baseUri = StoreCmsBaseUri;
                }
                return new System.Uri(baseUri.TrimEnd('/') + StoreCmsReleaseContentChannelUriPath);
            }


            public static System.Uri GetStoreRedeemPromotionCheckPreholdServiceUriWith(string presetBaseUri, string countryCode, string redeemCode)
            {
                // This one reads the Redeem key and StoreRedeemBaseUri, not the RedeemPromotion
                // key and base used by the other redeem builders below.
                string baseUri = Braribex.Vita.Core.Config.Config.GetInstance().Get("BraribexTellemexPlatformStoreRedeemBaseUri", presetBaseUri);
                if (string.IsNullOrWhiteSpace(baseUri))
                {
                    baseUri = StoreRedeemBaseUri;
                }
                // The base URI is joined into the format string before string.Format runs, so a
                // base URI containing '{' or '}' makes Format throw. The country and redeem code
                // are inserted without escaping, so an '&' or '#' in them changes the query. The
                // locale is always en-US. Example: country "US" and code "ABC" give
                // ".../api/redeem/v2/codes?locale=en-US&country=US&redeemCode=ABC".
                return new System.Uri(string.Format(baseUri.TrimEnd('/') + StoreRedeemPromotionCheckPreholdUriPathTemplate, countryCode, redeemCode));
            }

            public static System.Uri GetStoreRedeemPromotionCheckRegistrationServiceUriWith(string presetBaseUri, string type, string serialNumber, string countryCode)
            {
                string baseUri = Braribex.Vita.Core.Config.Config.GetInstance().Get("BraribexTellemexPlatformStoreRedeemPromotionBaseUri", presetBaseUri);
                if (string.IsNullOrWhiteSpace(baseUri))
                {
                    baseUri = StoreRedeemPromotionBaseUri;
                }
                // Argument order differs from parameter order: {0} is the serial number, {1} the
                // type, {2} the country code. Example: type "t1", serial "S9", country "DE" give
                // ".../registration/check/s/S9/t/t1/c/DE". As above, braces in the base URI make
                // string.Format throw.
                return new System.Uri(string.Format(baseUri.TrimEnd('/') + StoreRedeemPromotionCheckRegistrationUriPathTemplate, serialNumber, type, countryCode));
            }

            public static System.Uri GetStoreRedeemPromotionMultiRegisterServiceUriWith(string presetBaseUri)
            {
                string baseUri = Braribex.Vita.Core.Config.Config.GetInstance().Get("BraribexTellemexPlatformStoreRedeemPromotionBaseUri", presetBaseUri);
                if (string.IsNullOrWhiteSpace(baseUri))
                {
                    baseUri = StoreRedeemPromotionBaseUri;
                }
                // Uses the RedeemPromotion config key and falls back to
                // StoreRedeemPromotionBaseUri when the result is blank.
                return new System.Uri(baseUri.TrimEnd('/') + StoreRedeemPromotionMultiRegisterUriPath);
            }

            public static System.Uri GetStoreRedeemPromotionRegisterServiceUriWith(string presetBaseUri)
            {
                string baseUri = Braribex.Vita.Core.Config.Config.GetInstance().Get("BraribexTellemexPlatformStoreRedeemPromotionBaseUri", presetBaseUri);
                if (string.IsNullOrWhiteSpace(baseUri))
                {
                    baseUri = StoreRedeemPromotionBaseUri;
                }
                // Same base resolution as the multi-register builder, with the single register
                // path appended.
                return new System.Uri(baseUri.TrimEnd('/') + StoreRedeemPromotionRegisterUriPath);
            }


            public static System.Uri GetUsoppUriWith(string presetBaseUri, string packageName, string packageVersion)
            {
                string baseUri = Braribex.Vita.Core.Config.Config.GetInstance().Get("BraribexTellemexPlatformUsoppBaseUri", presetBaseUri);
                if (string.IsNullOrWhiteSpace(baseUri))
                {
                    baseUri = UsoppBaseUri;
                }
                // {0} is the package name and {1} the version, inserted without escaping. Example:
                // "pkg" and "1.0" give ".../api/usopp/v1/package/pkg/1.0/iseol".
                return new System.Uri(string.Format(baseUri.TrimEnd('/') + UsoppCheckIfPackageEolUriPath, packageName, packageVersion));
            }

            public static string AdvertisementAdsBaseUri
            {
                get
                {
                    return _advertisementAdsBaseUri;
                }
                set
                {
                    // Blank, whitespace or null resets to the default instead of keeping the
                    // previous value. The same reset-then-accept rule applies to every base URI,
                    // URI, group id, group name and DRM format setter in this class. No URI format
                    // check is made; a malformed address is only found when a caller builds a Uri
                    // from it.
                    _advertisementAdsBaseUri = DefaultAdvertisementAdsBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _advertisementAdsBaseUri = value;
                    }
                }
            }

            public static int AdvertisementAdsConnectionRetryCount
            {
                get
                {
                    return _advertisementAdsConnectionRetryCount;
                }
                set
                {
                    // Accept-if-valid: a negative value is ignored and the previous value kept.
                    // Zero is accepted. The same rule applies to the other retry counts, intervals
                    // and valid times that test value >= 0 without a reset.
                    if (value >= 0)
                    {
                        _advertisementAdsConnectionRetryCount = value;
                    }
                }
            }

            public static int AdvertisementAdsConnectionRetryIntervalInSec
            {
                get
                {
                    return _advertisementAdsConnectionRetryIntervalInSec;
                }
                set
                {
                    if (value >= 0)
                    {
                        _advertisementAdsConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static string AuthAccessTokenUri
            {
                get
                {
                    return _authAccessTokenUri;
                }
                set
                {
                    _authAccessTokenUri = DefaultAuthAccessTokenUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _authAccessTokenUri = value;
                    }
                }
            }

            public static string AuthAuthorizationUri
            {
                get
                {
                    return _authAuthorizationUri;
                }
                set
                {
                    _authAuthorizationUri = DefaultAuthAuthorizationUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _authAuthorizationUri = value;
                    }
                }
            }

            public static string AuthLegacyAuthorizationUri
            {
                get
                {
                    return _authLegacyAuthorizationUri;
                }
                set
                {
                    _authLegacyAuthorizationUri = DefaultAuthLegacyAuthorizationUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _authLegacyAuthorizationUri = value;
                    }
                }
            }

            public static string AuthTokenInfoUri
            {
                get
                {
                    return _authTokenInfoUri;
                }
                set
                {
                    _authTokenInfoUri = DefaultAuthTokenInfoUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _authTokenInfoUri = value;
                    }
                }
            }

            public static string AuthTokenInfoUriV2
            {
                get
                {
                    return _authTokenInfoUriV2;
                }
                set
                {
                    _authTokenInfoUriV2 = DefaultAuthTokenInfoUriV2;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _authTokenInfoUriV2 = value;
                    }
                }
            }

            public static string ClientProfileUri
            {
                get
                {
                    return _clientProfileUri;
                }
                set
                {
                    _clientProfileUri = DefaultClientProfileUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _clientProfileUri = value;
                    }
                }
            }

            public static int ClientProfileConnectionRetryCount
            {
                get
                {
                    return _clientProfileConnectionRetryCount;
                }
                set
                {
                    if (value >= 0)
                    {
                        _clientProfileConnectionRetryCount = value;
                    }
                }
            }

            public static int ClientProfileConnectionRetryIntervalInSec
            {
                get
                {
                    return _clientProfileConnectionRetryIntervalInSec;
                }
                set
                {
                    if (value >= 0)
                    {
                        _clientProfileConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static int ClientProfileValidTimeInMilli
            {
                get
                {
                    return _clientProfileValidTimeInMilli;
                }
                set
                {
                    if (value >= 0)
                    {
                        _clientProfileValidTimeInMilli = value;
                    }
                }
            }

            public static int DiagnosticsSteamHeaderImageValidTimeInMilli
            {
                get
                {
                    return _diagnosticsSteamHeaderImageValidTimeInMilli;
                }
                set
                {
                    if (value >= 0)
                    {
                        _diagnosticsSteamHeaderImageValidTimeInMilli = value;
                    }
                }
            }

            public static string EventServiceEventBaseUri
            {
                get
                {
                    return _eventServiceEventBaseUri;
                }
                set
                {
                    _eventServiceEventBaseUri = DefaultEventServiceEventBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _eventServiceEventBaseUri = value;
                    }
                }
            }

            /// <summary>
            /// The backing field is _eventServiceEventConnectionRetryCount, although the property
            /// name leaves out "Connection".
            /// </summary>
            public static int EventServiceEventRetryCount
            {
                get
                {
                    return _eventServiceEventConnectionRetryCount;
                }
                set
                {
                    if (value >= 0)
                    {
                        _eventServiceEventConnectionRetryCount = value;
                    }
                }
            }

            public static int EventServiceEventConnectionRetryIntervalInSec
            {
                get
                {
                    return _eventServiceEventConnectionRetryIntervalInSec;
                }
                set
                {
                    if (value >= 0)
                    {
                        _eventServiceEventConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static string EventServiceEventDefaultChannelListJsonString
            {
                get
                {
                    return _eventServiceEventDefaultChannelListJsonString;
                }
                // This string setter does not reset: a blank value keeps the previous JSON rather
                // than restoring the default.
                set
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _eventServiceEventDefaultChannelListJsonString = value;
                    }
                }
            }

            public static int EventEventSessionValidTimeInMilli
            {
                get
                {
                    return _eventEventSessionValidTimeInMilli;
                }
                set
                {
                    if (value >= 0)
                    {
                        _eventEventSessionValidTimeInMilli = value;
                    }
                }
            }

            public static int GetEventEventSessionValidTimeInMilli()
            {
                // Unlike the retry getters, the config value is returned without any range check,
                // so a negative or zero override passes through.
                return Braribex.Vita.Core.Config.Config.GetInstance().GetInt("BraribexTellemexPlatformEventEventSessionValidTimeInMilli", EventEventSessionValidTimeInMilli);
            }

            public static string NetGeoIpUri
            {
                get
                {
                    return _netGeoIpUri;
                }
                set
                {
                    // Blank resets to DefaultNetGeoIpUri.
                    _netGeoIpUri = DefaultNetGeoIpUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _netGeoIpUri = value;
                    }
                }
            }

            public static string NetGeoLocationUri
            {
                get
                {
                    return _netGeoLocationUri;
                }
                set
                {
                    _netGeoLocationUri = DefaultNetGeoLocationUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _netGeoLocationUri = value;
                    }
                }
            }

            public static int IdentityAccountMetadataConnectionRetryCount
            {
                get
                {
                    return _identityAccountMetadataConnectionRetryCount;
                }
                set
                {
                    if (value >= 0)
                    {
                        _identityAccountMetadataConnectionRetryCount = value;
                    }
                }
            }

            public static int IdentityAccountMetadataConnectionRetryIntervalInSec
            {
                get
                {
                    return _identityAccountMetadataConnectionRetryIntervalInSec;
                }
                set
                {
                    if (value >= 0)
                    {
                        _identityAccountMetadataConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static int IdentityAccountMetadataValidTimeInMilli
            {
                get
                {
                    return _identityAccountMetadataValidTimeInMilli;
                }
                set
                {
                    if (value >= 0)
                    {
                        _identityAccountMetadataValidTimeInMilli = value;
                    }
                }
            }

            public static string IdentityAccountMetadataUri
            {
                get
                {
                    return _identityAccountMetadataUri;
                }
                set
                {
                    _identityAccountMetadataUri = DefaultIdentityAccountMetadataUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _identityAccountMetadataUri = value;
                    }
                }
            }

            public static string IdentityAccountProfileBaseUri
            {
                get
                {
                    return _identityAccountProfileBaseUri;
                }
                set
                {
                    _identityAccountProfileBaseUri = DefaultIdentityAccountProfileBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _identityAccountProfileBaseUri = value;
                    }
                }
            }

            public static int IdentityAccountProfileConnectionRetryCount
            {
                get
                {
                    return _identityAccountProfileConnectionRetryCount;
                }
                set
                {
                    if (value >= 0)
                    {
                        _identityAccountProfileConnectionRetryCount = value;
                    }
                }
            }

            public static int IdentityAccountProfileConnectionRetryIntervalInSec
            {
                get
                {
                    return _identityAccountProfileConnectionRetryIntervalInSec;
                }
                set
                {
                    if (value >= 0)
                    {
                        _identityAccountProfileConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static int IdentityAccountProfileValidTimeInMilli
            {
                get
                {
                    return _identityAccountProfileValidTimeInMilli;
                }
                set
                {
                    if (value >= 0)
                    {
                        _identityAccountProfileValidTimeInMilli = value;
                    }
                }
            }

            public static int IdentityAccountPublicIdConnectionRetryCount
            {
                get
                {
                    return _identityAccountPublicIdConnectionRetryCount;
                }
                set
                {
                    if (value >= 0)
                    {
                        _identityAccountPublicIdConnectionRetryCount = value;
                    }
                }
            }

            public static int IdentityAccountPublicIdConnectionRetryIntervalInSec
            {
                get
                {
                    return _identityAccountPublicIdConnectionRetryIntervalInSec;
                }
                set
                {
                    if (value >= 0)
                    {
                        _identityAccountPublicIdConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static string IdentityAccountPublicIdUri
            {
                get
                {
                    return _identityAccountPublicIdUri;
                }
                set
                {
                    _identityAccountPublicIdUri = DefaultIdentityAccountPublicIdUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _identityAccountPublicIdUri = value;
                    }
                }
            }

            public static int IdentityAccountPublicIdValidTimeInMilli
            {
                get
                {
                    return _identityAccountPublicIdValidTimeInMilli;
                }
                set
                {
                    if (value >= 0)
                    {
                        _identityAccountPublicIdValidTimeInMilli = value;
                    }
                }
            }

            public static string IdentityDeviceProfileBaseUri
            {
                get
                {
                    return _identityDeviceProfileBaseUri;
                }
                set
                {
                    _identityDeviceProfileBaseUri = DefaultIdentityDeviceProfileBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _identityDeviceProfileBaseUri = value;
                    }
                }
            }

            public static int IdentityDeviceProfileConnectionRetryCount
            {
                get
                {
                    return _identityDeviceProfileConnectionRetryCount;
                }
                set
                {
                    if (value >= 0)
                    {
                        _identityDeviceProfileConnectionRetryCount = value;
                    }
                }
            }

            public static int IdentityDeviceProfileConnectionRetryIntervalInSec
            {
                get
                {
                    return _identityDeviceProfileConnectionRetryIntervalInSec;
                }
                set
                {
                    if (value >= 0)
                    {
                        _identityDeviceProfileConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static string IdentityLogoutUri
            {
                get
                {
                    return _identityLogoutUri;
                }
                set
                {
                    _identityLogoutUri = DefaultIdentityLogoutUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _identityLogoutUri = value;
                    }
                }
            }

            public static string IdentityWebCookiesUri
            {
                get
                {
                    return _identityWebCookiesUri;
                }
                set
                {
                    _identityWebCookiesUri = DefaultIdentityWebCookiesUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _identityWebCookiesUri = value;
                    }
                }
            }

            public static string NetNetworkTimeUri
            {
                get
                {
                    return _netNetworkTimeUri;
                }
                set
                {
                    // Blank resets to the default network time address.
                    _netNetworkTimeUri = DefaultNetNetworkTimeUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _netNetworkTimeUri = value;
                    }
                }
            }

            public static int PartnerUtomikContentValidTimeInMilli
            {
                get
                {
                    return _partnerUtomikContentValidTimeInMilli;
                }
                set
                {
                    if (value >= 0)
                    {
                        _partnerUtomikContentValidTimeInMilli = value;
                    }
                }
            }

            public static int PartnerUtomikConnectionRetryCount
            {
                get
                {
                    return _partnerUtomikConnectionRetryCount;
                }
                set
                {
                    if (value >= 0)
                    {
                        _partnerUtomikConnectionRetryCount = value;
                    }
                }
            }

            public static int PartnerUtomikConnectionRetryIntervalInSec
            {
                get
                {
                    return _partnerUtomikConnectionRetryIntervalInSec;
                }
                set
                {
                    if (value >= 0)
                    {
                        _partnerUtomikConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static int GetIdentityAccountProfileConnectionRetryCount()
            {
                // The config override is kept only within [0, preset * 10]; otherwise the preset
                // wins. With preset 2, a config value of 20 is used, while 25 or -1 gives 2. A
                // preset of 0 allows only 0, and a preset above 214748364 overflows the bound so
                // that every override is rejected.
                int presetRetryCount = IdentityAccountProfileConnectionRetryCount;
                int retryCount = Braribex.Vita.Core.Config.Config.GetInstance().GetInt("BraribexTellemexPlatformIdentityAccountProfileConnectionRetryCount", presetRetryCount);
                if (retryCount < 0 || retryCount > presetRetryCount * 10)
                {
                    retryCount = presetRetryCount;
                }
                return retryCount;
            }

            public static int GetIdentityAccountProfileConnectionRetryIntervalInSec()
            {
                // The config override is kept only within [0, preset * 1000] seconds. With preset
                // 2, up to 2000 is accepted and 2001 gives 2. A preset above 2147483 overflows the
                // bound so that every override is rejected.
                int presetRetryIntervalInSec = IdentityAccountProfileConnectionRetryIntervalInSec;
                int retryIntervalInSec = Braribex.Vita.Core.Config.Config.GetInstance().GetInt("BraribexTellemexPlatformIdentityAccountProfileConnectionRetryIntervalInSec", presetRetryIntervalInSec);
                if (retryIntervalInSec < 0 || retryIntervalInSec > presetRetryIntervalInSec * 1000)
                {
                    retryIntervalInSec = presetRetryIntervalInSec;
                }
                return retryIntervalInSec;
            }

            public static int GetIdentityAccountProfileValidTimeInMilli()
            {
                // The config override is returned unbounded, like the other valid-time getters.
                return Braribex.Vita.Core.Config.Config.GetInstance().GetInt("BraribexTellemexPlatformIdentityAccountProfileValidTimeInMilli", IdentityAccountProfileValidTimeInMilli);
            }

            public static int GetIdentityAccountPublicIdConnectionRetryCount()
            {
                // Same [0, preset * 10] bound as the account profile retry count.
                int presetRetryCount = IdentityAccountPublicIdConnectionRetryCount;
                int retryCount = Braribex.Vita.Core.Config.Config.GetInstance().GetInt("BraribexTellemexPlatformIdentityAccountPublicIdConnectionRetryCount", presetRetryCount);
                if (retryCount < 0 || retryCount > presetRetryCount * 10)
                {
                    retryCount = presetRetryCount;
                }
                return retryCount;
            }

            public static int GetIdentityAccountPublicIdConnectionRetryIntervalInSec()
            {
                // Same [0, preset * 1000] bound as the account profile retry interval.
                int presetRetryIntervalInSec = IdentityAccountPublicIdConnectionRetryIntervalInSec;
                int retryIntervalInSec = Braribex.Vita.Core.Config.Config.GetInstance().GetInt("BraribexTellemexPlatformIdentityAccountPublicIdConnectionRetryIntervalInSec", presetRetryIntervalInSec);
                if (retryIntervalInSec < 0 || retryIntervalInSec > presetRetryIntervalInSec * 1000)
                {
                    retryIntervalInSec = presetRetryIntervalInSec;
                }
                return retryIntervalInSec;
            }

            public static int GetIdentityAccountPublicIdValidTimeInMilli()
            {
                // The config override is returned unbounded.
                return Braribex.Vita.Core.Config.Config.GetInstance().GetInt("BraribexTellemexPlatformIdentityAccountPublicIdValidTimeInMilli", IdentityAccountPublicIdValidTimeInMilli);
            }

            public static System.Uri GetIdentityAccountPublicIdServiceUri()
            {
                // Unlike the builder methods above, there is no blank fallback here. Whatever the
                // config lookup returns goes straight to the Uri constructor, which throws unless
                // it is a valid absolute URI.
                return new System.Uri (Braribex.Vita.Core.Config.Config.GetInstance().Get("BraribexTellemexPlatformIdentityAccountPublicIdUri", IdentityAccountPublicIdUri));
            }

            public static int GetPartnerUtomikConnectionRetryCount()
            {
                // Same [0, preset * 10] bound; the preset comes from
                // PartnerUtomikConnectionRetryCount.
                int presetRetryCount = PartnerUtomikConnectionRetryCount;
                int retryCount = Braribex.Vita.Core.Config.Config.GetInstance().GetInt("BraribexTellemexPlatformPartnerUtomikConnectionRetryCount", presetRetryCount);
                if (retryCount < 0 || retryCount > presetRetryCount * 10)
                {
                    retryCount = presetRetryCount;
                }
                return retryCount;
            }

            public static int GetPartnerUtomikConnectionRetryIntervalInSec()
            {
                // Same [0, preset * 1000] bound; the preset comes from
                // PartnerUtomikConnectionRetryIntervalInSec.
                int presetRetryIntervalInSec = PartnerUtomikConnectionRetryIntervalInSec;
                int retryIntervalInSec = Braribex.Vita.Core.Config.Config.GetInstance().GetInt("BraribexTellemexPlatformPartnerUtomikConnectionRetryIntervalInSec", presetRetryIntervalInSec);
                if (retryIntervalInSec < 0 || retryIntervalInSec > presetRetryIntervalInSec * 1000)
                {
                    retryIntervalInSec = presetRetryIntervalInSec;
                }
                return retryIntervalInSec;
            }

            public static System.Uri GetPartnerUtomikContentServiceUri()
            {
                return new System.Uri(Braribex.Vita.Core.Config.Config.GetInstance().Get("BraribexTellemexPlatformPartnerUtomikContentServiceUri", "https://api.utomik.com/v1/applications"));
            }

            public static int GetPartnerUtomikContentValidTimeInMilli()
            {
                // The config override is returned unbounded.
                return Braribex.Vita.Core.Config.Config.GetInstance().GetInt("BraribexTellemexPlatformPartnerUtomikContentValidTimeInMilli", PartnerUtomikContentValidTimeInMilli);
            }

            public static string StoreCmsBaseUri
            {
                get
                {
                    return _storeCmsBaseUri;
                }
                set
                {
                    _storeCmsBaseUri = DefaultStoreCmsBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeCmsBaseUri = value;
                    }
                }
            }

            public static int StoreCmsConnectionRetryCount
            {
                // This getter has no setter. The value is set through
                // PresetStoreCmsConnectionRetryCount, and a config override is then bounded to [0,
                // preset * 10]. With the default preset of 2, a config value of 30 is ignored and
                // 2 is returned.
                get
                {
                    int presetRetryCount = PresetStoreCmsConnectionRetryCount;
                    int retryCount = Braribex.Vita.Core.Config.Config.GetInstance().GetInt("BraribexTellemexPlatformStoreCmsConnectionRetryCount", presetRetryCount);
                    if (retryCount < 0 || retryCount > presetRetryCount * 10)
                    {
                        retryCount = presetRetryCount;
                    }
                    return retryCount;
                }
            }

            public static int StoreCmsConnectionRetryIntervalInSec
            {
                // Set through PresetStoreCmsConnectionRetryIntervalInSec; a config override is
                // bounded to [0, preset * 1000] seconds, so 2000 at the default preset.
                get
                {
                    int presetRetryIntervalInSec = PresetStoreCmsConnectionRetryIntervalInSec;
                    int retryIntervalInSec = Braribex.Vita.Core.Config.Config.GetInstance().GetInt("BraribexTellemexPlatformStoreCmsConnectionRetryIntervalInSec", presetRetryIntervalInSec);
                    if (retryIntervalInSec < 0 || retryIntervalInSec > presetRetryIntervalInSec * 1000)
                    {
                        retryIntervalInSec = presetRetryIntervalInSec;
                    }
                    return retryIntervalInSec;
                }
            }

            public static int StoreCmsContentValidTimeInMilli
            {
                get
                {
                    return _storeCmsContentValidTimeInMilli;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeCmsContentValidTimeInMilli = value;
                    }
                }
            }

            public static string StoreCmsUserBaseUri
            {
                get
                {
                    return _storeCmsUserBaseUri;
                }
                set
                {
                    _storeCmsUserBaseUri = DefaultStoreCmsUserBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeCmsUserBaseUri = value;
                    }
                }
            }

            public static int StoreCmsUserConnectionRetryCount
            {
                get
                {
                    return _storeCmsUserConnectionRetryCount;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeCmsUserConnectionRetryCount = value;
                    }
                }
            }

            public static int StoreCmsUserConnectionRetryIntervalInSec
            {
                get
                {
                    return _storeCmsUserConnectionRetryIntervalInSec;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeCmsUserConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static int StoreCmsValidTimeInMilli
            {
                get
                {
                    return _storeCmsValidTimeInMilli;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeCmsValidTimeInMilli = value;
                    }
                }
            }

            public static string StoreContentConsentBaseUri
            {
                get
                {
                    return _storeContentConsentBaseUri;
                }
                set
                {
                    _storeContentConsentBaseUri = DefaultStoreContentConsentBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeContentConsentBaseUri = value;
                    }
                }
            }

            public static int StoreContentConsentConnectionRetryCount
            {
                get
                {
                    return _storeContentConsentConnectionRetryCount;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeContentConsentConnectionRetryCount = value;
                    }
                }
            }

            public static int StoreContentConsentConnectionRetryIntervalInSec
            {
                get
                {
                    return _storeContentConsentConnectionRetryIntervalInSec;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeContentConsentConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static int StoreContentConsentValidTimeInMilli
            {
                get
                {
                    return _storeContentConsentValidTimeInMilli;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeContentConsentValidTimeInMilli = value;
                    }
                }
            }

            public static int StoreCountrySettingsConnectionRetryCount
            {
                get
                {
                    return _storeCountrySettingsConnectionRetryCount;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeCountrySettingsConnectionRetryCount = value;
                    }
                }
            }

            public static int StoreCountrySettingsConnectionRetryIntervalInSec
            {
                get
                {
                    return _storeCountrySettingsConnectionRetryIntervalInSec;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeCountrySettingsConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static string StoreCountrySettingsCountryNameListUri
            {
                get
                {
                    return _storeCountrySettingsCountryNameListUri;
                }
                set
                {
                    _storeCountrySettingsCountryNameListUri = DefaultStoreCountrySettingsCountryNameListUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeCountrySettingsCountryNameListUri = value;
                    }
                }
            }

            public static string StoreCountrySettingsLookupUriTemplate
            {
                get
                {
                    return _storeCountrySettingsLookupUriTemplate;
                }
                set
                {
                    // Blank resets to the default template. A replacement without {0} is still
                    // stored.
                    _storeCountrySettingsLookupUriTemplate = DefaultStoreCountrySettingsLookupUriTemplate;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeCountrySettingsLookupUriTemplate = value;
                    }
                }
            }

            public static string StoreCountrySettingsRegisterUri
            {
                get
                {
                    return _storeCountrySettingsRegisterUri;
                }
                set
                {
                    _storeCountrySettingsRegisterUri = DefaultStoreCountrySettingsRegisterUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeCountrySettingsRegisterUri = value;
                    }
                }
            }

            public static string StoreCountrySettingsSupportedListUri
            {
                get
                {
                    return _storeCountrySettingsSupportedListUri;
                }
                set
                {
                    _storeCountrySettingsSupportedListUri = DefaultStoreCountrySettingsSupportedListUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeCountrySettingsSupportedListUri = value;
                    }
                }
            }

            public static int StoreCountrySettingsValidTimeInMilli
            {
                get
                {
                    return _storeCountrySettingsValidTimeInMilli;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeCountrySettingsValidTimeInMilli = value;
                    }
                }
            }

            public static int StoreDownloadPlainHttpBpsWarmUpInSec
            {
                get
                {
                    return _storeDownloadPlainHttpBpsWarmUpInSec;
                }
                set
                {
                    // Reset-then-accept with a strict check: zero or a negative value restores 5.
                    // The plain HTTP download values below, including the buffer and chunk sizes,
                    // follow the same rule.
                    _storeDownloadPlainHttpBpsWarmUpInSec = DefaultStoreDownloadPlainHttpBpsWarmUpInSec;
                    if (value > 0)
                    {
                        _storeDownloadPlainHttpBpsWarmUpInSec = value;
                    }
                }
            }

            public static long StoreDownloadPlainHttpBufferSizeInBytes
            {
                get
                {
                    return _storeDownloadPlainHttpBufferSizeInBytes;
                }
                set
                {
                    _storeDownloadPlainHttpBufferSizeInBytes = DefaultStoreDownloadPlainHttpBufferSizeInBytes;
                    if (value > 0)
                    {
                        _storeDownloadPlainHttpBufferSizeInBytes = value;
                    }
                }
            }

            public static long StoreDownloadPlainHttpChunkSizeInBytes
            {
                get
                {
                    return _storeDownloadPlainHttpChunkSizeInBytes;
                }
                set
                {
                    _storeDownloadPlainHttpChunkSizeInBytes = DefaultStoreDownloadPlainHttpChunkSizeInBytes;
                    if (value > 0)
                    {
                        _storeDownloadPlainHttpChunkSizeInBytes = value;
                    }
                }
            }

            public static int StoreDownloadPlainHttpFileOrder
            {
                get
                {
                    return _storeDownloadPlainHttpFileOrder;
                }
                set
                {
                    _storeDownloadPlainHttpFileOrder = DefaultStoreDownloadPlainHttpFileOrder;
                    if (value > 0)
                    {
                        _storeDownloadPlainHttpFileOrder = value;
                    }
                }
            }

            public static int StoreDownloadPlainHttpMaxRetryCount
            {
                get
                {
                    return _storeDownloadPlainHttpMaxRetryCount;
                }
                set
                {
                    // Zero is rejected here and restores 2, unlike most other retry counts, which
                    // accept zero.
                    _storeDownloadPlainHttpMaxRetryCount = DefaultStoreDownloadPlainHttpMaxRetryCount;
                    if (value > 0)
                    {
                        _storeDownloadPlainHttpMaxRetryCount = value;
                    }
                }
            }

            public static int StoreDownloadPlainHttpParallelCount
            {
                get
                {
                    return _storeDownloadPlainHttpParallelCount;
                }
                set
                {
                    // Only a lower bound is applied: any positive parallel count is kept, unlike
                    // the unzip, merge and hash-check counts, which are capped at 8.
                    _storeDownloadPlainHttpParallelCount = DefaultStoreDownloadPlainHttpParallelCount;
                    if (value > 0)
                    {
                        _storeDownloadPlainHttpParallelCount = value;
                    }
                }
            }

            public static string StoreDrmBaseUri
            {
                get
                {
                    return _storeDrmBaseUri;
                }
                set
                {
                    _storeDrmBaseUri = DefaultStoreDrmBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeDrmBaseUri = value;
                    }
                }
            }

            public static int StoreDrmConnectionRetryCount
            {
                get
                {
                    return _storeDrmConnectionRetryCount;
                }
                set
                {
                    // This DRM retry count uses reset-then-accept with value > 0, so zero restores
                    // 2, while the neighbouring service retry counts accept zero.
                    _storeDrmConnectionRetryCount = DefaultStoreDrmConnectionRetryCount;
                    if (value > 0)
                    {
                        _storeDrmConnectionRetryCount = value;
                    }
                }
            }

            public static int StoreDrmConnectionRetryIntervalInSec
            {
                get
                {
                    return _storeDrmConnectionRetryIntervalInSec;
                }
                set
                {
                    // Reset-then-accept with value > 0: zero or less restores 2.
                    _storeDrmConnectionRetryIntervalInSec = DefaultStoreDrmConnectionRetryIntervalInSec;
                    if (value > 0)
                    {
                        _storeDrmConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static string StoreDownloadFileBaseUri
            {
                get
                {
                    return _storeDownloadFileBaseUri;
                }
                set
                {
                    _storeDownloadFileBaseUri = DefaultStoreDownloadFileBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeDownloadFileBaseUri = value;
                    }
                }
            }

            public static int StoreDownloadFileConnectionRetryCount
            {
                get
                {
                    return _storeDownloadFileConnectionRetryCount;
                }
                set
                {
                    // Reset-then-accept: zero or a negative value restores 2.
                    _storeDownloadFileConnectionRetryCount = DefaultStoreDownloadFileConnectionRetryCount;
                    if (value > 0)
                    {
                        _storeDownloadFileConnectionRetryCount = value;
                    }
                }
            }

            public static int StoreDownloadFileConnectionRetryIntervalInSec
            {
                get
                {
                    return _storeDownloadFileConnectionRetryIntervalInSec;
                }
                set
                {
                    _storeDownloadFileConnectionRetryIntervalInSec = DefaultStoreDownloadFileConnectionRetryIntervalInSec;
                    if (value > 0)
                    {
                        _storeDownloadFileConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static string StoreInstallsBaseUri
            {
                get
                {
                    return _storeInstallsBaseUri;
                }
                set
                {
                    _storeInstallsBaseUri = DefaultStoreInstallsBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeInstallsBaseUri = value;
                    }
                }
            }

            public static int StoreInstallsConnectionRetryCount
            {
                get
                {
                    return _storeInstallsConnectionRetryCount;
                }
                set
                {
                    // The Installs retry count keeps its previous value on a negative input, but
                    // its interval below resets to 2 on zero or less, so the two properties behave
                    // differently.
                    if (value >= 0)
                    {
                        _storeInstallsConnectionRetryCount = value;
                    }
                }
            }

            public static int StoreInstallsConnectionRetryIntervalInSec
            {
                get
                {
                    return _storeInstallsConnectionRetryIntervalInSec;
                }
                set
                {
                    // Zero is rejected and restores 2, unlike the count above.
                    _storeInstallsConnectionRetryIntervalInSec = DefaultStoreInstallsConnectionRetryIntervalInSec;
                    if (value > 0)
                    {
                        _storeInstallsConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static string StoreIronhideBaseUri
            {
                get
                {
                    return _storeIronhideBaseUri;
                }
                set
                {
                    _storeIronhideBaseUri = DefaultStoreIronhideBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeIronhideBaseUri = value;
                    }
                }
            }

            public static int StoreIronhideConnectionRetryCount
            {
                get
                {
                    return _storeIronhideConnectionRetryCount;
                }
                set
                {
                    // Same split as Installs: the count keeps its previous value on a negative
                    // input, and the interval below resets on zero or less.
                    if (value >= 0)
                    {
                        _storeIronhideConnectionRetryCount = value;
                    }
                }
            }

            public static int StoreIronhideConnectionRetryIntervalInSec
            {
                get
                {
                    return _storeIronhideConnectionRetryIntervalInSec;
                }
                set
                {
                    _storeIronhideConnectionRetryIntervalInSec = DefaultStoreIronhideConnectionRetryIntervalInSec;
                    if (value > 0)
                    {
                        _storeIronhideConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static string StoreDownloadNetMethodBetaUri
            {
                get
                {
                    return _storeDownloadNetMethodBetaUri;
                }
                set
                {
                    _storeDownloadNetMethodBetaUri = DefaultStoreDownloadNetMethodBetaUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeDownloadNetMethodBetaUri = value;
                    }
                }
            }

            public static string StoreDownloadNetMethodBetaV2Uri
            {
                get
                {
                    return _storeDownloadNetMethodBetaV2Uri;
                }
                set
                {
                    _storeDownloadNetMethodBetaV2Uri = DefaultStoreDownloadNetMethodBetaV2Uri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeDownloadNetMethodBetaV2Uri = value;
                    }
                }
            }

            public static int StoreDownloadNetMethodConnectionRetryCount
            {
                get
                {
                    return _storeDownloadNetMethodConnectionRetryCount;
                }
                set
                {
                    // Reset-then-accept: zero or a negative value restores 2.
                    _storeDownloadNetMethodConnectionRetryCount = DefaultStoreDownloadNetMethodConnectionRetryCount;
                    if (value > 0)
                    {
                        _storeDownloadNetMethodConnectionRetryCount = value;
                    }
                }
            }

            public static int StoreDownloadNetMethodConnectionRetryIntervalInSec
            {
                get
                {
                    return _storeDownloadNetMethodConnectionRetryIntervalInSec;
                }
                set
                {
                    // Reset-then-accept: zero or a negative value restores 2.
                    _storeDownloadNetMethodConnectionRetryIntervalInSec = DefaultStoreDownloadNetMethodConnectionRetryIntervalInSec;
                    if (value > 0)
                    {
                        _storeDownloadNetMethodConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static string StoreDownloadNetMethodUri
            {
                get
                {
                    return _storeDownloadNetMethodUri;
                }
                set
                {
                    _storeDownloadNetMethodUri = DefaultStoreDownloadNetMethodUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeDownloadNetMethodUri = value;
                    }
                }
            }

            public static string StoreDownloadNetMethodV2Uri
            {
                get
                {
                    return _storeDownloadNetMethodV2Uri;
                }
                set
                {
                    _storeDownloadNetMethodV2Uri = DefaultStoreDownloadNetMethodV2Uri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeDownloadNetMethodV2Uri = value;
                    }
                }
            }

            public static string StoreNotificationBaseUri
            {
                get
                {
                    return _storeNotificationBaseUri;
                }
                set
                {
                    _storeNotificationBaseUri = DefaultStoreNotificationBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeNotificationBaseUri = value;
                    }
                }
            }

            public static int StoreNotificationConnectionRetryCount
            {
                get
                {
                    return _storeNotificationConnectionRetryCount;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeNotificationConnectionRetryCount = value;
                    }
                }
            }

            public static int StoreNotificationConnectionRetryIntervalInSec
            {
                get
                {
                    return _storeNotificationConnectionRetryIntervalInSec;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeNotificationConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static string StoreOptimusprimeBaseUri
            {
                get
                {
                    return _storeOptimusprimeBaseUri;
                }
                set
                {
                    _storeOptimusprimeBaseUri = DefaultStoreOptimusprimeBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeOptimusprimeBaseUri = value;
                    }
                }
            }

            public static int StoreOptimusprimeConnectionRetryCount
            {
                get
                {
                    return _storeOptimusprimeConnectionRetryCount;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeOptimusprimeConnectionRetryCount = value;
                    }
                }
            }

            public static int StoreOptimusprimeConnectionRetryIntervalInSec
            {
                get
                {
                    return _storeOptimusprimeConnectionRetryIntervalInSec;
                }
                set
                {
                    // Reset-then-accept with value > 0, while the Optimusprime retry count above
                    // keeps its previous value on a negative input.
                    _storeOptimusprimeConnectionRetryIntervalInSec = DefaultStoreOptimusprimeConnectionRetryIntervalInSec;
                    if (value > 0)
                    {
                        _storeOptimusprimeConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static string StoreOrderBaseUri
            {
                get
                {
                    return _storeOrderBaseUri;
                }
                set
                {
                    _storeOrderBaseUri = DefaultStoreOrderBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeOrderBaseUri = value;
                    }
                }
            }

            public static int StoreOrderConnectionRetryCount
            {
                get
                {
                    return _storeOrderConnectionRetryCount;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeOrderConnectionRetryCount = value;
                    }
                }
            }

            public static int StoreOrderConnectionRetryIntervalInSec
            {
                get
                {
                    return _storeOrderConnectionRetryIntervalInSec;
                }
                set
                {
                    // Zero or less restores 2; the Order retry count above accepts zero.
                    _storeOrderConnectionRetryIntervalInSec = DefaultStoreOrderConnectionRetryIntervalInSec;
                    if (value > 0)
                    {
                        _storeOrderConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static string StorePartnerBaseUri
            {
                get
                {
                    return _storePartnerBaseUri;
                }
                set
                {
                    _storePartnerBaseUri = DefaultStorePartnerBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storePartnerBaseUri = value;
                    }
                }
            }

            public static int StorePartnerConnectionRetryCount
            {
                get
                {
                    return _storePartnerConnectionRetryCount;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storePartnerConnectionRetryCount = value;
                    }
                }
            }

            public static int StorePartnerConnectionRetryIntervalInSec
            {
                get
                {
                    return _storePartnerConnectionRetryIntervalInSec;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storePartnerConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static string StorePaymentBaseUri
            {
                get
                {
                    return _storePaymentBaseUri;
                }
                set
                {
                    _storePaymentBaseUri = DefaultStorePaymentBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storePaymentBaseUri = value;
                    }
                }
            }

            public static int StorePaymentConnectionRetryCount
            {
                get
                {
                    return _storePaymentConnectionRetryCount;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storePaymentConnectionRetryCount = value;
                    }
                }
            }

            public static int StorePaymentConnectionRetryIntervalInSec
            {
                get
                {
                    return _storePaymentConnectionRetryIntervalInSec;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storePaymentConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static string StorePlaytimeBaseUri
            {
                get
                {
                    return _storePlaytimeBaseUri;
                }
                set
                {
                    _storePlaytimeBaseUri = DefaultStorePlaytimeBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storePlaytimeBaseUri = value;
                    }
                }
            }

            public static int StorePlaytimeConnectionRetryCount
            {
                get
                {
                    return _storePlaytimeConnectionRetryCount;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storePlaytimeConnectionRetryCount = value;
                    }
                }
            }

            public static int StorePlaytimeConnectionRetryIntervalInSec
            {
                get
                {
                    return _storePlaytimeConnectionRetryIntervalInSec;
                }
                set
                {
                    // Zero or less restores 2; the Playtime retry count above accepts zero.
                    _storePlaytimeConnectionRetryIntervalInSec = DefaultStorePlaytimeConnectionRetryIntervalInSec;
                    if (value > 0)
                    {
                        _storePlaytimeConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static string StorePolicyBaseUri
            {
                get
                {
                    return _storePolicyBaseUri;
                }
                set
                {
                    _storePolicyBaseUri = DefaultStorePolicyBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storePolicyBaseUri = value;
                    }
                }
            }

            public static int StorePolicyConnectionRetryCount
            {
                get
                {
                    return _storePolicyConnectionRetryCount;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storePolicyConnectionRetryCount = value;
                    }
                }
            }

            public static int StorePolicyConnectionRetryIntervalInSec
            {
                get
                {
                    return _storePolicyConnectionRetryIntervalInSec;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storePolicyConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static string StoreProductMetadataBaseUri
            {
                get
                {
                    return _storeProductMetadataBaseUri;
                }
                set
                {
                    _storeProductMetadataBaseUri = DefaultStoreProductMetadataBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeProductMetadataBaseUri = value;
                    }
                }
            }

            public static int StoreProductMetadataConnectionRetryCount
            {
                get
                {
                    return _storeProductMetadataConnectionRetryCount;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeProductMetadataConnectionRetryCount = value;
                    }
                }
            }

            public static int StoreProductMetadataConnectionRetryIntervalInSec
            {
                get
                {
                    return _storeProductMetadataConnectionRetryIntervalInSec;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeProductMetadataConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static string StoreQuickpayBaseUri
            {
                get
                {
                    return _storeQuickpayBaseUri;
                }
                set
                {
                    _storeQuickpayBaseUri = DefaultStoreQuickpayBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeQuickpayBaseUri = value;
                    }
                }
            }

            public static int StoreQuickpayConnectionRetryCount
            {
                get
                {
                    return _storeQuickpayConnectionRetryCount;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeQuickpayConnectionRetryCount = value;
                    }
                }
            }

            public static int StoreQuickpayConnectionRetryIntervalInSec
            {
                get
                {
                    return _storeQuickpayConnectionRetryIntervalInSec;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeQuickpayConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static int StoreQuickpayPurchaseOrderListPageSize
            {
                get
                {
                    return _storeQuickpayPurchaseOrderListPageSize;
                }
                set
                {
                    // Only a negative value is rejected, so a page size of 0 is stored.
                    if (value >= 0)
                    {
                        _storeQuickpayPurchaseOrderListPageSize = value;
                    }
                }
            }

            public static string StoreRedeemBaseUri
            {
                get
                {
                    return _storeRedeemBaseUri;
                }
                set
                {
                    _storeRedeemBaseUri = DefaultStoreRedeemBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeRedeemBaseUri = value;
                    }
                }
            }

            public static string StoreRedeemPromotionBaseUri
            {
                get
                {
                    return _storeRedeemPromotionBaseUri;
                }
                set
                {
                    _storeRedeemPromotionBaseUri = DefaultStoreRedeemPromotionBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeRedeemPromotionBaseUri = value;
                    }
                }
            }

            public static int StoreRedeemPromotionConnectionRetryCount
            {
                get
                {
                    return _storeRedeemPromotionConnectionRetryCount;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeRedeemPromotionConnectionRetryCount = value;
                    }
                }
            }

            public static int StoreRedeemPromotionConnectionRetryIntervalInSec
            {
                get
                {
                    return _storeRedeemPromotionConnectionRetryIntervalInSec;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeRedeemPromotionConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static string StoreSearchBaseUri
            {
                get
                {
                    return _storeSearchBaseUri;
                }
                set
                {
                    _storeSearchBaseUri = DefaultStoreSearchBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeSearchBaseUri = value;
                    }
                }
            }

            public static string StoreSubscriptionBaseUri
            {
                get
                {
                    return _storeSubscriptionBaseUri;
                }
                set
                {
                    _storeSubscriptionBaseUri = DefaultStoreSubscriptionBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeSubscriptionBaseUri = value;
                    }
                }
            }

            public static string StoreUserBaseUri
            {
                get
                {
                    return _storeUserBaseUri;
                }
                set
                {
                    _storeUserBaseUri = DefaultStoreUserBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeUserBaseUri = value;
                    }
                }
            }

            public static int StoreUserConnectionRetryCount
            {
                get
                {
                    return _storeUserConnectionRetryCount;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeUserConnectionRetryCount = value;
                    }
                }
            }

            public static int StoreUserConnectionRetryIntervalInSec
            {
                get
                {
                    return _storeUserConnectionRetryIntervalInSec;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeUserConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static int StoreUserSearchUserListPageSize
            {
                get
                {
                    return _storeUserSearchUserListPageSize;
                }
                set
                {
                    // Accepted only within [1, 50]; any other value is ignored and the previous
                    // size kept. Example: 51 or 0 leaves the current size unchanged. The two page
                    // sizes below use the same range.
                    if (value > 0 && value <= 50)
                    {
                        _storeUserSearchUserListPageSize = value;
                    }
                }
            }

            public static int StoreUserGetFriendListPageSize
            {
                get
                {
                    return _storeUserGetFriendListPageSize;
                }
                set
                {
                    if (value > 0 && value <= 50)
                    {
                        _storeUserGetFriendListPageSize = value;
                    }
                }
            }

            public static int StoreUserGetSocialEventListPageSize
            {
                get
                {
                    return _storeUserGetSocialEventListPageSize;
                }
                set
                {
                    if (value > 0 && value <= 50)
                    {
                        _storeUserGetSocialEventListPageSize = value;
                    }
                }
            }

            public static int StoreSubscriptionConnectionRetryCount
            {
                get
                {
                    return _storeSubscriptionConnectionRetryCount;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeSubscriptionConnectionRetryCount = value;
                    }
                }
            }

            public static int StoreSubscriptionConnectionRetryIntervalInSec
            {
                get
                {
                    return _storeSubscriptionConnectionRetryIntervalInSec;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeSubscriptionConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static string StoreSubscriptionGroupIdForPcvrAndAio
            {
                get
                {
                    return _storeSubscriptionGroupIdForPcvrAndAio;
                }
                set
                {
                    _storeSubscriptionGroupIdForPcvrAndAio = DefaultStoreSubscriptionGroupIdForPcvrAndAio;
                    // Blank resets to the default group id. No format check is made on a
                    // replacement.
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeSubscriptionGroupIdForPcvrAndAio = value;
                    }
                }
            }

            public static string StoreSubscriptionGroupIdForAioOnly
            {
                get
                {
                    return _storeSubscriptionGroupIdForAioOnly;
                }
                set
                {
                    _storeSubscriptionGroupIdForAioOnly = DefaultStoreSubscriptionGroupIdForAioOnly;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeSubscriptionGroupIdForAioOnly = value;
                    }
                }
            }

            public static string StoreSubscriptionDispatcherBaseUri
            {
                get
                {
                    return _storeSubscriptionDispatcherBaseUri;
                }
                set
                {
                    _storeSubscriptionDispatcherBaseUri = DefaultStoreSubscriptionDispatcherBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeSubscriptionDispatcherBaseUri = value;
                    }
                }
            }

            public static int StoreSubscriptionDispatcherConnectionRetryCount
            {
                get
                {
                    return _storeSubscriptionDispatcherConnectionRetryCount;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeSubscriptionDispatcherConnectionRetryCount = value;
                    }
                }
            }

            public static int StoreSubscriptionDispatcherConnectionRetryIntervalInSec
            {
                get
                {
                    return _storeSubscriptionDispatcherConnectionRetryIntervalInSec;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeSubscriptionDispatcherConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static string StoreSubscriptionDispatcherGroupName
            {
                get
                {
                    return _storeSubscriptionDispatcherGroupName;
                }
                set
                {
                    // Blank resets to the default group name.
                    _storeSubscriptionDispatcherGroupName = DefaultStoreSubscriptionDispatcherGroupName;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeSubscriptionDispatcherGroupName = value;
                    }
                }
            }

            public static int StoreSubscriptionGroupAppListPageSize
            {
                get
                {
                    return _storeSubscriptionGroupAppListPageSize;
                }
                set
                {
                    // Only a negative value is rejected, so 0 is stored and there is no upper
                    // limit.
                    if (value >= 0)
                    {
                        _storeSubscriptionGroupAppListPageSize = value;
                    }
                }
            }

            public static int StoreSubscriptionValidTimeInMilli
            {
                get
                {
                    return _storeSubscriptionValidTimeInMilli;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeSubscriptionValidTimeInMilli = value;
                    }
                }
            }

            public static string StoreUpdateBaseUri
            {
                get
                {
                    return _storeUpdateBaseUri;
                }
                set
                {
                    _storeUpdateBaseUri = DefaultStoreUpdateBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeUpdateBaseUri = value;
                    }
                }
            }

            public static string StoreDownloadUpdateV2BaseUriForSingleApp
            {
                get
                {
                    return _storeDownloadUpdateV2BaseUriForSingleApp;
                }
                set
                {
                    _storeDownloadUpdateV2BaseUriForSingleApp = DefaultStoreDownloadUpdateV2BaseUriForSingleApp;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeDownloadUpdateV2BaseUriForSingleApp = value;
                    }
                }
            }

            public static int StoreUpdateConnectionRetryCount
            {
                get
                {
                    return _storeUpdateConnectionRetryCount;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeUpdateConnectionRetryCount = value;
                    }
                }
            }

            public static int StoreUpdateConnectionRetryIntervalInSec
            {
                get
                {
                    return _storeUpdateConnectionRetryIntervalInSec;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeUpdateConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static string StoreUpdateDrmFormat
            {
                get
                {
                    return _storeUpdateDrmFormat;
                }
                set
                {
                    // Blank resets to the default DRM format string. No other value check is made.
                    _storeUpdateDrmFormat = DefaultStoreUpdateDrmFormat;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeUpdateDrmFormat = value;
                    }
                }
            }

            public static string StoreUserAppsBaseUri
            {
                get
                {
                    return _storeUserAppsBaseUri;
                }
                set
                {
                    _storeUserAppsBaseUri = DefaultStoreUserAppsBaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeUserAppsBaseUri = value;
                    }
                }
            }

            public static int StoreUserAppsConnectionRetryCount
            {
                get
                {
                    return _storeUserAppsConnectionRetryCount;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeUserAppsConnectionRetryCount = value;
                    }
                }
            }

            public static int StoreUserAppsConnectionRetryIntervalInSec
            {
                get
                {
                    return _storeUserAppsConnectionRetryIntervalInSec;
                }
                set
                {
                    if (value >= 0)
                    {
                        _storeUserAppsConnectionRetryIntervalInSec = value;
                    }
                }
            }

            public static int TellemexVRRequestRetryCount
            {
                get
                {
                    return _tellemexVRRequestRetryCount;
                }
                set
                {
                    // The default of 11 is higher than the 2 used by every other retry count here.
                    // Zero is accepted.
                    if (value >= 0)
                    {
                        _tellemexVRRequestRetryCount = value;
                    }
                }
            }

            public static double StoreDownloadHttpClientTimeoutInSec
            {
                get
                {
                    return _storeDownloadHttpClientTimeoutInSec;
                }
                set
                {
                    // Reset-then-accept: zero, a negative value or NaN fails value > 0 and
                    // restores 21600.
                    _storeDownloadHttpClientTimeoutInSec = DefaultStoreDownloadHttpClientTimeoutInSec;
                    if (value > 0)
                    {
                        _storeDownloadHttpClientTimeoutInSec = value;
                    }
                }
            }

            public static string StoreDownloadUpdateV3BaseUri
            {
                get
                {
                    return _storeDownloadUpdateV3BaseUri;
                }
                set
                {
                    _storeDownloadUpdateV3BaseUri = DefaultStoreDownloadUpdateV3BaseUri;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeDownloadUpdateV3BaseUri = value;
                    }
                }
            }

            public static int StoreDownloadSource
            {
                get
                {
                    return _storeDownloadSource;
                }
                set
                {
                    // Zero is the default and is accepted; only a negative value resets to 0.
                    _storeDownloadSource = DefaultStoreDownloadSource;
                    if (value >= 0)
                    {
                        _storeDownloadSource = value;
                    }
                }
            }

            public static int StoreDownloadUnzipParallelCount
            {
                get
                {
                    return _storeDownloadUnzipParallelCount;
                }
                set
                {
                    // Accepted only within [1, 8]; anything else resets to 1 rather than keeping
                    // the previous count. The merge and hash-check counts use the same range.
                    _storeDownloadUnzipParallelCount = DefaultStoreDownloadUnzipParallelCount;
                    if (value > 0 && value <= 8)
                    {
                        _storeDownloadUnzipParallelCount = value;
                    }
                }
            }

            public static int StoreDownloadMergeParallelCount
            {
                get
                {
                    return _storeDownloadMergeParallelCount;
                }
                set
                {
                    _storeDownloadMergeParallelCount = DefaultStoreDownloadMergeParallelCount;
                    if (value > 0 && value <= 8)
                    {
                        _storeDownloadMergeParallelCount = value;
                    }
                }
            }

            public static int StoreDownloadPerBufferDownloadedSleepIntervalMs
            {
                get
                {
                    return _storeDownloadPerBufferDownloadedSleepIntervalMs;
                }
                set
                {
                    // Zero is accepted; a negative value resets to 10. The other three sleep
                    // intervals follow the same rule.
                    _storeDownloadPerBufferDownloadedSleepIntervalMs = DefaultStoreDownloadPerBufferDownloadedSleepIntervalMs;
                    if (value >= 0)
                    {
                        _storeDownloadPerBufferDownloadedSleepIntervalMs = value;
                    }
                }
            }

            public static int StoreDownloadPerFileHashCheckSleepIntervalMs
            {
                get
                {
                    return _storeDownloadPerFileHashCheckSleepIntervalMs;
                }
                set
                {
                    _storeDownloadPerFileHashCheckSleepIntervalMs = DefaultStoreDownloadPerFileHashCheckSleepIntervalMs;
                    if (value >= 0)
                    {
                        _storeDownloadPerFileHashCheckSleepIntervalMs = value;
                    }
                }
            }

            public static int StoreDownloadPerBufferDecompressSleepIntervalMs
            {
                get
                {
                    return _storeDownloadPerBufferDecompressSleepIntervalMs;
                }
                set
                {
                    _storeDownloadPerBufferDecompressSleepIntervalMs = DefaultStoreDownloadPerBufferDecompressSleepIntervalMs;
                    if (value >= 0)
                    {
                        _storeDownloadPerBufferDecompressSleepIntervalMs = value;
                    }
                }
            }

            public static int StoreDownloadPerFileDecompressSleepIntervalMs
            {
                get
                {
                    return _storeDownloadPerFileDecompressSleepIntervalMs;
                }
                set
                {
                    _storeDownloadPerFileDecompressSleepIntervalMs = DefaultStoreDownloadPerFileDecompressSleepIntervalMs;
                    if (value >= 0)
                    {
                        _storeDownloadPerFileDecompressSleepIntervalMs = value;
                    }
                }
            }

            public static int StoreDownloadHashCheckParallelCount
            {
                get
                {
                    return _storeDownloadHashCheckParallelCount;
                }
                set
                {
                    _storeDownloadHashCheckParallelCount = DefaultStoreDownloadHashCheckParallelCount;
                    if (value > 0 && value <= 8)
                    {
                        _storeDownloadHashCheckParallelCount = value;
                    }
                }
            }

            public static string StoreTellemexVRAppId
            {
                get
                {
                    return _storeTellemexVRAppId;
                }
                set
                {
                    _storeTellemexVRAppId = DefaultStoreTellemexVRAppId;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _storeTellemexVRAppId = value;
                    }
                }
            }

            public static string UsoppBaseUri
            {
                get
                {
                    return _usoppBaseUri;
                }
                set
                {
                    // Ternary form of the same reset-then-accept rule: a blank value stores the
                    // default.
                    _usoppBaseUri = string.IsNullOrWhiteSpace(value) ? DefaultUsoppBaseUri : value;
                }
            }
        }


        /// <summary>
        /// Cache of created factories keyed by type full name plus "_". Entries are never removed,
        /// so Register does not evict anything already created.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, FeatureFactory> Instances { get; } = new System.Collections.Generic.Dictionary<string, FeatureFactory>();

        private static readonly object InstancesLock = new object();

        /// <summary>
        /// Type resolved by the parameterless GetInstance; replaced by Register&lt;T&gt;.
        /// </summary>
        private static Type _defaultType = typeof(DefaultFeatureFactory);
    }
}
