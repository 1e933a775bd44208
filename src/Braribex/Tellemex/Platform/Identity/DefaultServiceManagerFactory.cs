/*
 * Maps each abstract service manager type to one concrete type and builds managers from that map
 * by reflection. The map is a static dictionary shared by all factory instances. The static
 * constructor fills it once, and later RegisterAbstractTypeWithConcreteType calls can add to it.
 * When a caller asks for a manager, OnGetServiceManager looks up the concrete type for T, invokes
 * its parameterless constructor and passes the factory's credentials to the new object through
 * SetAccount.
 */
using System;
using System.Collections.Generic;

using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Util;

namespace Braribex.Tellemex.Platform.Identity
{
    internal class DefaultServiceManagerFactory : ServiceManagerFactory
    {
        /// <summary>
        /// Creates the shared map before InitSupportedServiceManagers fills it. The runtime runs
        /// this once, before the first use of the class, so every factory instance sees the same
        /// eleven registrations.
        /// </summary>
        static DefaultServiceManagerFactory()
        {
            AbstractClassTypeWithConcreteClassType = new Dictionary<Type, Type>();
            InitSupportedServiceManagers();
        }

        public DefaultServiceManagerFactory(string accountId, string accountToken)
            : base(accountId, accountToken)
        {
        }

        public DefaultServiceManagerFactory(Account accountIdentity)
            : base(accountIdentity)
        {
        }

        private static void InitSupportedServiceManagers()
        {
            RegisterAbstractTypeWithConcreteType<AccountProfileManagerV2, DefaultAccountProfileManagerV2>();
            RegisterAbstractTypeWithConcreteType<Tellemex.Platform.Store.ContentChannelManager, Tellemex.Platform.Store.DefaultContentChannelManager>();
            RegisterAbstractTypeWithConcreteType<DeviceProfileManager, DefaultDeviceProfileManager>();
            RegisterAbstractTypeWithConcreteType<Tellemex.Platform.Store.QuickpayManager, Tellemex.Platform.Store.DefaultQuickpayManager>();
            RegisterAbstractTypeWithConcreteType<Tellemex.Platform.Store.SubscriptionManager, Tellemex.Platform.Store.DefaultSubscriptionManagerFactory.DefaultSubscriptionManager>();
            RegisterAbstractTypeWithConcreteType<Tellemex.Platform.Store.ProductMetadataManager, Tellemex.Platform.Store.DefaultProductMetadataManager>();
            RegisterAbstractTypeWithConcreteType<Tellemex.Platform.Store.OrderManager, Tellemex.Platform.Store.DefaultOrderManager>();
            RegisterAbstractTypeWithConcreteType<Tellemex.Platform.Store.RedeemPromotionManager, Tellemex.Platform.Store.DefaultRedeemPromotionManager>();
            RegisterAbstractTypeWithConcreteType<Tellemex.Platform.Partner.UtomikContentMetadataManager, Tellemex.Platform.Partner.DefaultUtomikContentMetadataManager>();
            RegisterAbstractTypeWithConcreteType<Tellemex.Platform.Store.UserManager, Tellemex.Platform.Store.DefaultUserManager>();
            RegisterAbstractTypeWithConcreteType<Tellemex.Platform.Store.ContentConsentManager, Tellemex.Platform.Store.DefaultContentConsentManager>();
        }

        /// <summary>
        /// The constraint requires TImplementation to derive from TServiceManager and to have a
        /// public parameterless constructor, which OnGetServiceManager relies on when it reflects.
        /// The first registration of an abstract type wins: a second call for the same
        /// TServiceManager is logged as an error and leaves the map unchanged.
        /// </summary>
        public static void RegisterAbstractTypeWithConcreteType<TServiceManager, TImplementation>() where TImplementation : TServiceManager, new()
        {
            var abstractClassType = typeof(TServiceManager);
            var concreteClassType = typeof(TImplementation);
            if (AbstractClassTypeWithConcreteClassType.ContainsKey(abstractClassType))
            {
                Logger.GetInstance(typeof(DefaultServiceManagerFactory)).Error(
                    abstractClassType.FullName + " had been registered. Ignored.", "RegisterAbstractTypeWithConcreteType");
                return;
            }

            AbstractClassTypeWithConcreteClassType.Add(abstractClassType, concreteClassType);
        }

        protected override T OnGetServiceManager<T>()
        {
            var abstractClassType = typeof(T);
            // The indexer throws KeyNotFoundException for an unregistered T. GetServiceManager in
            // the base class catches it, logs it and returns default(T).
            var concreteClassType = AbstractClassTypeWithConcreteClassType[abstractClassType];
            if (concreteClassType == null)
            {
                Logger.GetInstance(typeof(DefaultServiceManagerFactory)).Error(
                    "Can not find concrete type of " + abstractClassType.FullName + " .", "OnGetServiceManager");
                return default(T);
            }

            var ctor = concreteClassType.GetConstructor(new Type[] { });
            if (ctor == null)
            {
                return default(T);
            }

            // A new manager is built on every call; nothing here caches it.
            var returnValue = (T)(ctor.Invoke(new object[] { }));
            // An Account takes precedence over the id/token pair. A factory built from an id and
            // token has a null AccountIdentity, so its manager gets SetAccount(AccountId,
            // AccountToken). The value SetAccount returns is discarded, and the newly built object
            // is what the caller receives.
            if (AccountIdentity != null)
            {
                returnValue?.SetAccount(AccountIdentity);
            }
            else
            {
                returnValue?.SetAccount(AccountId, AccountToken);
            }

            return returnValue;
        }

        public static readonly Dictionary<Type, Type> AbstractClassTypeWithConcreteClassType;
    }
}
