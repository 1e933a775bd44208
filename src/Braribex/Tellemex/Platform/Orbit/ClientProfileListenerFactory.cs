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
    internal abstract class ClientProfileListenerFactory
    {
        private static readonly Dictionary<string, ClientProfileListenerFactory> Instances = new Dictionary<string, ClientProfileListenerFactory>();
        private static readonly object InstancesLock = new object();

        private static Type _defaultType = typeof(DefaultClientProfileListenerFactory);

        public static void Register<T>() where T : ClientProfileListenerFactory
        {
            _defaultType = typeof(T);
            Logger.GetInstance(typeof(ClientProfileListenerFactory)).Info("Registered default " + typeof(ClientProfileListenerFactory).Name + " type to " + _defaultType, "Register");
        }

        protected abstract ClientProfileListener OnGetClientProfileListener();

        /// <summary>
        /// Never throws: on any failure it logs and returns a new
        /// DefaultClientProfileListenerFactory that is not cached.
        /// </summary>
        public static ClientProfileListenerFactory GetInstance()
        {
            try
            {
                return DoGetInstance(_defaultType);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ClientProfileListenerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof(ClientProfileListenerFactory)).Info("Initializing " + typeof(ClientProfileListenerFactory).FullName + "...", "GetInstance");
                return new DefaultClientProfileListenerFactory();
            }
        }

        public static ClientProfileListenerFactory GetInstance<T>() where T : ClientProfileListenerFactory
        {
            try
            {
                return DoGetInstance(typeof(T));
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ClientProfileListenerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof(ClientProfileListenerFactory)).Info("Initializing " + typeof(DefaultClientProfileListenerFactory).FullName + "...", "GetInstance");
                return new DefaultClientProfileListenerFactory();
            }
        }

        private static ClientProfileListenerFactory DoGetInstance(Type type)
        {
            // For the default type the key is
            // "Braribex.Tellemex.Platform.Orbit.DefaultClientProfileListenerFactory_".
            var id = type.FullName + "_";
            ClientProfileListenerFactory instance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(id))
                {
                    instance = Instances[id];
                }
            }
            if (instance == null)
            {
                Logger.GetInstance(typeof(ClientProfileListenerFactory)).Info("Initializing " + id + "...", "DoGetInstance");
                // Only a public parameterless constructor is found; an exception thrown by it
                // reaches the catch in GetInstance.
                var constructor = type.GetConstructor(new Type[0]);
                if (constructor != null)
                {
                    instance = (ClientProfileListenerFactory)constructor.Invoke(new object[] { });
                }
            }
            // Without such a constructor, the default factory is cached under the requested type's
            // key and returned for that type from then on.
            if (instance == null)
            {
                Logger.GetInstance(typeof(ClientProfileListenerFactory)).Info("Initializing " + typeof(DefaultClientProfileListenerFactory).FullName + "...", "DoGetInstance");
                instance = new DefaultClientProfileListenerFactory();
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
        public ClientProfileListener GetClientProfileListener()
        {
            ClientProfileListener listener = null;
            try
            {
                listener = OnGetClientProfileListener();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ClientProfileListenerFactory)).Error(e.ToString(), "GetClientProfileListener");
            }
            return listener;
        }
    }
}
