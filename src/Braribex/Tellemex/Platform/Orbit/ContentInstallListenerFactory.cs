using Braribex.Vita.Core.Log;
using System;
using System.Collections.Generic;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Orbit
{
    /// <summary>
    /// Caches one factory per concrete type, keyed by its full name; Register only chooses which
    /// type the parameterless GetInstance builds.
    /// </summary>
    internal abstract class ContentInstallListenerFactory
    {
        private static readonly Dictionary<string, ContentInstallListenerFactory> Instances = new Dictionary<string, ContentInstallListenerFactory>();
        private static readonly object InstancesLock = new object();

        private static Type _defaultType = typeof(DefaultContentInstallListenerFactory);

        public static void Register<T>() where T : ContentInstallListenerFactory
        {
            _defaultType = typeof(T);
            Logger.GetInstance(typeof(ContentInstallListenerFactory)).Info("Registered default " + typeof(ContentInstallListenerFactory).Name + " type to " + _defaultType, "Register");
        }

        protected abstract ContentInstallListener OnGetContentInstallListener();

        /// <summary>
        /// Never throws: on any failure it logs and returns a new
        /// DefaultContentInstallListenerFactory that is not cached.
        /// </summary>
        public static ContentInstallListenerFactory GetInstance()
        {
            try
            {
                return DoGetInstance(_defaultType);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentInstallListenerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof(ContentInstallListenerFactory)).Info("Initializing " + typeof(DefaultContentInstallListenerFactory).FullName + "...", "GetInstance");
                return new DefaultContentInstallListenerFactory();
            }
        }

        public static ContentInstallListenerFactory GetInstance<T>() where T : ContentInstallListenerFactory
        {
            try
            {
                return DoGetInstance(typeof(T));
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentInstallListenerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof(ContentInstallListenerFactory)).Info("Initializing " + typeof(DefaultContentInstallListenerFactory).FullName + "...", "GetInstance");
                return new DefaultContentInstallListenerFactory();
            }
        }

        private static ContentInstallListenerFactory DoGetInstance(Type type)
        {
            // For the default type the key is
            // "Braribex.Tellemex.Platform.Orbit.DefaultContentInstallListenerFactory_".
            var id = type.FullName + "_";
            ContentInstallListenerFactory instance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(id))
                {
                    instance = Instances[id];
                }
            }
            if (instance == null)
            {
                Logger.GetInstance(typeof(ContentInstallListenerFactory)).Info("Initializing " + id + "...", "DoGetInstance");
                // Only a public parameterless constructor is found; an exception thrown by it
                // reaches the catch in GetInstance.
                var constructor = type.GetConstructor(new Type[0]);
                if (constructor != null)
                {
                    instance = (ContentInstallListenerFactory)constructor.Invoke(new object[] { });
                }
            }
            // Without such a constructor, the default factory is cached under the requested type's
            // key and returned for that type from then on.
            if (instance == null)
            {
                Logger.GetInstance(typeof(ContentInstallListenerFactory)).Info("Initializing " + typeof(DefaultContentInstallListenerFactory).FullName + "...", "DoGetInstance");
                instance = new DefaultContentInstallListenerFactory();
            }

            lock (InstancesLock)
            {
                // Concurrent first calls may each build an instance; only the first is cached, but
                // each caller gets the one it built.
                if (!Instances.ContainsKey(id))
                {
                    Instances.Add(id, instance);
                }
            }

            return instance;
        }

        /// <summary>
        /// Returns null if the subclass throws; the exception is only logged.
        /// </summary>
        public ContentInstallListener GetContentInstallListener()
        {
            ContentInstallListener listener = null;
            try
            {
                listener = OnGetContentInstallListener();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentInstallListenerFactory)).Error(e.ToString(), "GetContentInstallListener");
            }
            return listener;
        }
    }
}
