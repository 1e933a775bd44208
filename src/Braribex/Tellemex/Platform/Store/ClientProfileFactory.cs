using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Client profile factory class.
    /// </summary>
    internal abstract class ClientProfileFactory
    {
        private static readonly object InstancesLock = new object();

        /// <summary>
        /// The default is a concrete type, so GetInstance() works before any Register call.
        /// </summary>
        private static Type _defaultType = typeof(DefaultClientProfileFactory);

        /// <summary>
        /// One factory per type for the rest of the process. The shown code adds entries but never
        /// removes them.
        /// </summary>
        private static Dictionary<string, ClientProfileFactory> Instances { get; } =
            new Dictionary<string, ClientProfileFactory>();

        /// <summary>
        /// Asynchronously get client profile.
        /// </summary>
        /// <returns>
        /// Asynchronously get client profile.
        /// </returns>
        protected abstract Task<ClientProfile> OnGetClientProfileAsync();

        /// <summary>
        /// Asynchronously get client profile.
        /// </summary>
        /// <returns>
        /// Asynchronously get client profile.
        /// </returns>
        public async Task<ClientProfile> GetClientProfileAsync()
        {
            // Null when the hook throws or returns null; callers must check.
            ClientProfile profile = null;

            try
            {
                profile = await OnGetClientProfileAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ClientProfileFactory)).Error(
                    e.ToString(),
                    "GetClientProfileAsync");
            }

            return profile;
        }

        /// <summary>
        /// Register to decide which client profile factory and client profile should be used
        /// for <see cref="GetInstance()"/> and <see cref="GetClientProfile()"/>.
        /// </summary>
        /// <typeparam name="T">Client profile factory type</typeparam>
        public static void Register<T>() where T : ClientProfileFactory
        {
            // Changes the type only for later GetInstance() calls. Factories cached under earlier
            // types are kept and still returned by GetInstance<T>() for those types.
            _defaultType = typeof(T);
            Logger.GetInstance(typeof(ClientProfileFactory)).Info(
                "Registered default client profile factory type to " + _defaultType,
                "Register");
        }

        /// <summary>
        /// Gets default client profile factory instance.
        /// </summary>
        /// <returns>
        /// Default client profile factory instance.
        /// </returns>
        public static ClientProfileFactory GetInstance()
        {
            try
            {
                return DoGetInstance(_defaultType);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ClientProfileFactory)).Fatal(
                    "Instance initialization error: " + e,
                    "GetInstance");

                Logger.GetInstance(typeof(ClientProfileFactory)).Info(
                    "Initializing " + typeof(DefaultClientProfileFactory).FullName + "...",
                    "GetInstance");
                // A new default factory that is not cached, so repeated failures each create their
                // own.
                return new DefaultClientProfileFactory();
            }
        }

        public static ClientProfileFactory GetInstance<T>() where T : ClientProfileFactory
        {
            try
            {
                return DoGetInstance(typeof(T));
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ClientProfileFactory)).Fatal(
                    "Instance initialization error: " + e,
                    "GetInstance");

                Logger.GetInstance(typeof(ClientProfileFactory)).Info(
                    "Initializing " + typeof(DefaultClientProfileFactory).FullName + "...",
                    "GetInstance");
                return new DefaultClientProfileFactory();
            }
        }

        /// <summary>
        /// Does get client profile factory instance.
        /// </summary>
        /// <returns>
        /// Client profile factory instance.
        /// </returns>
        /// <param name="type">Client profile factory type.</param>
        private static ClientProfileFactory DoGetInstance(Type type)
        {
            // A null type throws here, and GetInstance turns that into the uncached default
            // factory.
            if (type == null)
            {
                throw new ArgumentException("Invalid arguments to get client profile factory instance");
            }

            // For a type Foo.Bar the key is "Foo.Bar_", so each type has exactly one cached entry.
            var key = type.FullName + "_";

            ClientProfileFactory instance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(ClientProfileFactory)).Info(
                    "Initializing " + key + "...",
                    "DoGetInstance");

                // Needs a public parameterless constructor; otherwise the default factory is
                // cached under this type's key.
                var constructor = type.GetConstructor(new Type[0]);
                if (constructor != null)
                {
                    instance = (ClientProfileFactory)constructor.Invoke(
                        new object[0]);
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(ClientProfileFactory)).Info(
                    "Initializing " + typeof(DefaultClientProfileFactory).FullName + "...",
                    "DoGetInstance");
                instance = new DefaultClientProfileFactory();
            }

            // When two callers race on one key, the first stored
            // instance stays cached and the other returns its own.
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
        /// Gets the client profile.
        /// </summary>
        /// <returns>
        /// The client profile.
        /// </returns>
        public ClientProfile GetClientProfile()
        {
            // Null when the hook throws, so callers must check before use.
            ClientProfile profile = null;

            try
            {
                profile = OnGetClientProfile();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ClientProfileFactory)).Error(
                    e.ToString(),
                    "GetClientProfile");
            }

            return profile;
        }

        protected abstract ClientProfile OnGetClientProfile();
    }
}
