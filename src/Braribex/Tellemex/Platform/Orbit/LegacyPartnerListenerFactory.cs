using System;
using System.Collections.Generic;
using System.Reflection;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Orbit
{
    /// <summary>
    /// Keeps one cached factory per requested type. Register affects only later calls to the
    /// parameterless GetInstance.
    /// </summary>
    internal abstract class LegacyPartnerListenerFactory
    {
        private static Dictionary<string, LegacyPartnerListenerFactory> Instances { get; } = new Dictionary<string, LegacyPartnerListenerFactory>();

        private static readonly object InstancesLock = new object();

        private static Type _defaultType = typeof(DefaultLegacyPartnerListenerFactory);

        public static void Register<T>() where T : LegacyPartnerListenerFactory
        {
            _defaultType = typeof(T);
            Logger.GetInstance(typeof(LegacyPartnerListenerFactory)).Info("Registered default " + typeof(LegacyPartnerListenerFactory).Name + " type to " + _defaultType, "Register");
        }

        /// <summary>
        /// On any creation error the failure is logged, and a new default factory is returned
        /// outside the cache.
        /// </summary>
        public static LegacyPartnerListenerFactory GetInstance()
        {
            try
            {
                return DoGetInstance(_defaultType);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(LegacyPartnerListenerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
            }
            Logger.GetInstance(typeof(LegacyPartnerListenerFactory)).Info("Initializing " + typeof(DefaultLegacyPartnerListenerFactory).FullName + "...", "GetInstance");
            return new DefaultLegacyPartnerListenerFactory();
        }

        public static LegacyPartnerListenerFactory GetInstance<T>() where T : LegacyPartnerListenerFactory
        {
            try
            {
                return DoGetInstance(typeof(T));
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(LegacyPartnerListenerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
            }
            Logger.GetInstance(typeof(LegacyPartnerListenerFactory)).Info("Initializing " + typeof(DefaultLegacyPartnerListenerFactory).FullName + "...", "GetInstance");
            return new DefaultLegacyPartnerListenerFactory();
        }

        private static LegacyPartnerListenerFactory DoGetInstance(Type type)
        {
            // Instances are keyed by the type's full name followed by "_".
            var key = type.FullName + "_";
            LegacyPartnerListenerFactory instance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }
            if (instance == null)
            {
                Logger.GetInstance(typeof(LegacyPartnerListenerFactory)).Info("Initializing " + key + "...", "DoGetInstance");
                // Only a public parameterless constructor is used. If there is none, the default
                // factory is stored under the requested key and is returned for that type from
                // then on.
                var ci = type.GetConstructor(new Type[] { });
                if (ci != null)
                {
                    instance = (LegacyPartnerListenerFactory)ci.Invoke(new object[] { });
                }
            }
            if (instance == null)
            {
                Logger.GetInstance(typeof(LegacyPartnerListenerFactory)).Info("Initializing " + typeof(DefaultLegacyPartnerListenerFactory).FullName + "...", "DoGetInstance");
                instance = new DefaultLegacyPartnerListenerFactory();
            }
            // A stored entry is never overwritten.
            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }
            }
            return instance;
        }

        /// <summary>
        /// Returns null when the subclass throws, and callers have to handle that.
        /// </summary>
        public LegacyPartnerListener GetLegacyPartnerListener()
        {
            LegacyPartnerListener ret = null;
            try
            {
                ret = OnGetLegacyPartnerListener();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(LegacyPartnerListenerFactory)).Error(e.ToString(), "GetLegacyPartnerListener");
            }
            return ret;
        }

        protected abstract LegacyPartnerListener OnGetLegacyPartnerListener();
    }
}
