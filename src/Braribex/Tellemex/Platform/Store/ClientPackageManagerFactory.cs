using System;
using System.Collections.Generic;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Client package manager factory class.
    /// </summary>
    internal abstract class ClientPackageManagerFactory
    {
        /// <summary>
        /// Guards lookups in and inserts into Instances.
        /// </summary>
        private static readonly object InstancesLock = new object();

        /// <summary>
        /// The default is a concrete type, so GetInstance() works without a prior Register call.
        /// </summary>
        private static Type _defaultType = typeof(DefaultClientPackageManagerFactory);

        /// <summary>
        /// One factory per type, keyed by FullName plus "_". The shown code never removes entries,
        /// so each factory lives for the rest of the process.
        /// </summary>
        private static Dictionary<string, ClientPackageManagerFactory> Instances { get; } =
            new Dictionary<string, ClientPackageManagerFactory>();

        /// <summary>
        /// Gets default client package manager factory instance.
        /// </summary>
        /// <returns>
        /// The default client package manager factory instance.
        /// </returns>
        public static ClientPackageManagerFactory GetInstance()
        {
            try
            {
                return DoGetInstance(_defaultType);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ClientPackageManagerFactory)).Fatal(
                    "Instance initialization error: " + e,
                    "GetInstance");

                Logger.GetInstance(typeof(ClientPackageManagerFactory)).Info(
                    "Initializing " + typeof(DefaultClientPackageManagerFactory).FullName + "...",
                    "GetInstance");
                // The fallback is not cached, so each failed call creates a new factory.
                return new DefaultClientPackageManagerFactory();
            }
        }

        public static ClientPackageManagerFactory GetInstance<T>() where T : ClientPackageManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T));
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ClientPackageManagerFactory)).Fatal(
                    "Instance initialization error: " + e,
                    "GetInstance");

                Logger.GetInstance(typeof(ClientPackageManagerFactory)).Info(
                    "Initializing " + typeof(DefaultClientPackageManagerFactory).FullName + "...",
                    "GetInstance");
                return new DefaultClientPackageManagerFactory();
            }
        }

        /// <summary>
        /// Register to decide which <see cref="ClientPackageManagerFactory"/> and <see cref="ClientPackageManager"/>
        /// should be used for <see cref="GetInstance()"/> and <see cref="ClientPackageManager"/>.
        /// </summary>
        /// <typeparam name="T">Client package manager factory type</typeparam>
        public static void Register<T>() where T : ClientPackageManagerFactory
        {
            // Later GetInstance() calls use the new type. The old type's cached instance stays in
            // Instances and is still returned by GetInstance<T>() for that type.
            _defaultType = typeof(T);
            Logger.GetInstance(typeof(ClientPackageManagerFactory)).Info(
                "Registered default client package manager factory type to " + _defaultType,
                "Register");
        }

        /// <summary>
        /// Gets the client package manager.
        /// </summary>
        /// <returns>
        /// The client package manager.
        /// </returns>
        public ClientPackageManager GetClientPackageManager()
        {
            ClientPackageManager manager = null;

            try
            {
                manager = OnGetClientPackageManager();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ClientPackageManagerFactory)).Error(
                    e.ToString(),
                    "GetClientPackageManager");
            }

            // Null when the hook throws, so callers must check before use.
            return manager;
        }

        /// <summary>
        /// Does get client package manager factory instance.
        /// </summary>
        /// <returns>
        /// The get instance.
        /// </returns>
        /// <param name="type">Client package manager factory type.</param>
        private static ClientPackageManagerFactory DoGetInstance(Type type)
        {
            if (type == null)
            {
                throw new ArgumentException("Invalid arguments to get client package manager factory instance");
            }

            var key = type.FullName + "_";

            ClientPackageManagerFactory instance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(ClientPackageManagerFactory)).Info(
                    "Initializing " + key + "...",
                    "DoGetInstance");

                // Needs a public parameterless constructor. Without one, the default factory is
                // cached under this type's key and returned on every later lookup for the type.
                var constructor = type.GetConstructor(new Type[0]);
                if (constructor != null)
                {
                    instance = (ClientPackageManagerFactory)constructor.Invoke(
                        new object[0]);
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(ClientPackageManagerFactory)).Info(
                    "Initializing " + typeof(DefaultClientPackageManagerFactory).FullName + "...",
                    "DoGetInstance");
                instance = new DefaultClientPackageManagerFactory();
            }

            // If two callers build for the same key at once, the first
            // one stored stays cached while the other returns its own instance.
            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }
            }

            return instance;
        }

        protected abstract ClientPackageManager OnGetClientPackageManager();
    }
}
