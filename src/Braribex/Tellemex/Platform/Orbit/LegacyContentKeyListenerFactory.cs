using System;
using System.Collections.Generic;
using System.Reflection;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Orbit
{
    /// <summary>
    /// Caches one factory per requested type. Register only changes which type the parameterless
    /// GetInstance uses afterwards, and an instance already cached stays in place.
    /// </summary>
    internal abstract class LegacyContentKeyListenerFactory
    {
        private static Dictionary<string, LegacyContentKeyListenerFactory> Instances { get; } = new Dictionary<string, LegacyContentKeyListenerFactory>();

        private static readonly object InstancesLock = new object();

        private static Type _defaultType = typeof(DefaultLegacyContentKeyListenerFactory);

        public static void Register<T>() where T : LegacyContentKeyListenerFactory
        {
            _defaultType = typeof(T);
            Logger.GetInstance(typeof(LegacyContentKeyListenerFactory)).Info("Registered default " + typeof(LegacyContentKeyListenerFactory).Name + " type to " + _defaultType, "Register");
        }

        /// <summary>
        /// Any creation error is logged, and a fresh default factory is returned without being
        /// cached.
        /// </summary>
        public static LegacyContentKeyListenerFactory GetInstance()
        {
            try
            {
                return DoGetInstance(_defaultType);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(LegacyContentKeyListenerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
            }
            Logger.GetInstance(typeof(LegacyContentKeyListenerFactory)).Info("Initializing " + typeof(DefaultLegacyContentKeyListenerFactory).FullName + "...", "GetInstance");
            return new DefaultLegacyContentKeyListenerFactory();
        }

        public static LegacyContentKeyListenerFactory GetInstance<T>() where T : LegacyContentKeyListenerFactory
        {
            try
            {
                return DoGetInstance(typeof(T));
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(LegacyContentKeyListenerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
            }
            Logger.GetInstance(typeof(LegacyContentKeyListenerFactory)).Info("Initializing " + typeof(DefaultLegacyContentKeyListenerFactory).FullName + "...", "GetInstance");
            return new DefaultLegacyContentKeyListenerFactory();
        }

        private static LegacyContentKeyListenerFactory DoGetInstance(Type type)
        {
            // The cache key is the type's full name plus "_".
            var key = type.FullName + "_";
            LegacyContentKeyListenerFactory instance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }
            if (instance == null)
            {
                Logger.GetInstance(typeof(LegacyContentKeyListenerFactory)).Info("Initializing " + key + "...", "DoGetInstance");
                // Requires a public parameterless constructor. Otherwise the default factory is
                // created and stored under the requested key, so that type keeps resolving to the
                // default.
                var ci = type.GetConstructor(new Type[] { });
                if (ci != null)
                {
                    instance = (LegacyContentKeyListenerFactory)ci.Invoke(new object[] { });
                }
            }
            if (instance == null)
            {
                Logger.GetInstance(typeof(LegacyContentKeyListenerFactory)).Info("Initializing " + typeof(DefaultLegacyContentKeyListenerFactory).FullName + "...", "DoGetInstance");
                instance = new DefaultLegacyContentKeyListenerFactory();
            }
            // An existing entry is kept.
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
        /// Yields null when the subclass throws, so callers must check for null.
        /// </summary>
        public LegacyContentKeyListener GetLegacyContentKeyListener()
        {
            LegacyContentKeyListener ret = null;
            try
            {
                ret = OnGetLegacyContentKeyListener();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(LegacyContentKeyListenerFactory)).Error(e.ToString(), "GetLegacyContentKeyListener");
            }
            return ret;
        }

        protected abstract LegacyContentKeyListener OnGetLegacyContentKeyListener();
    }
}
