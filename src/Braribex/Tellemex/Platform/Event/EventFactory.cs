using System;
using System.Collections.Generic;
using System.Reflection;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Net;

namespace Braribex.Tellemex.Platform.Event
{
    /// <summary>Event factory.</summary>
    internal abstract class EventFactory
    {
        /// <summary>
        /// Used by the non-generic GetInstance. Register&lt;T&gt; affects only later calls, and
        /// instances already cached stay in Instances.
        /// </summary>
        private static Type _defaultType = typeof(DefaultEventFactory);

        /// <summary>Initializes a new instance of the <see cref="EventFactory"/> class.</summary>
        /// <param name="clientId">Identifier for the client.</param>
        /// <param name="clientVersion">Version of the client.</param>
        protected EventFactory(string clientId, string clientVersion)
        {
            if (!string.IsNullOrWhiteSpace(clientId))
            {
                ClientId = clientId;
            }

            // A blank version keeps "", and a blank id keeps "unknown_client_id". The cache key
            // still uses the id exactly as passed.
            if (!string.IsNullOrWhiteSpace(clientVersion))
            {
                ClientVersion = clientVersion;
            }
        }

        /// <summary>Gets the identifier of the client.</summary>
        /// <value>The identifier of the client.</value>
        public string ClientId { get; } = "unknown_client_id";

        /// <summary>Gets the version of the client.</summary>
        /// <value>The version of the client.</value>
        public string ClientVersion { get; } = "";

        /// <summary>
        /// Cache keyed by the type's full name, "_" and the raw client id, for example
        /// "Ns.MyFactory_app1". The version is not part of the key, so the first version used for a
        /// client id is the one kept.
        /// </summary>
        private static Dictionary<string, EventFactory> Instances { get; } =
            new Dictionary<string, EventFactory>();

        private static readonly object InstancesLock = new object();

        /// <summary>Registers default EventFactory type that used for GetInstance</summary>
        /// <typeparam name="T">Type of the event factory.</typeparam>
        public static void Register<T>() where T : EventFactory
        {
            _defaultType = typeof(T);

            Logger.GetInstance(typeof(EventFactory))
                .Info("Registered default event factory type to " + _defaultType);
        }

        /// <summary>Gets an instance.</summary>
        /// <param name="clientId">Identifier for the client.</param>
        /// <returns>The instance.</returns>
        public static EventFactory GetInstance(string clientId)
        {
            return GetInstance(clientId, WebUserAgent.GetModuleVersion());
        }

        /// <summary>Gets an instance.</summary>
        /// <param name="clientId">Identifier for the client.</param>
        /// <param name="clientVersion">Version of the client.</param>
        /// <returns>The instance.</returns>
        public static EventFactory GetInstance(string clientId, string clientVersion)
        {
            try
            {
                // Any failure falls back to a new DefaultEventFactory that is not cached, so each
                // failing call builds another one.
                return DoGetInstance(_defaultType, clientId, clientVersion);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(EventFactory))
                    .Fatal("Instance initialization error " + e);

                Logger.GetInstance(typeof(EventFactory))
                    .Info("Initializing " + typeof(DefaultEventFactory).FullName + "...");

                return new DefaultEventFactory(clientId, clientVersion);
            }
        }

        /// <summary>Gets an instance.</summary>
        /// <typeparam name="T">Type of the event factory.</typeparam>
        /// <param name="clientId">Identifier for the client.</param>
        /// <returns>The instance.</returns>
        public static EventFactory GetInstance<T>(string clientId) where T : EventFactory
        {
            // The generic overload passes an empty version, while the non-generic one uses the
            // module version.
            return GetInstance<T>(clientId, "");
        }

        /// <summary>Gets an instance.</summary>
        /// <typeparam name="T">Type of the event factory.</typeparam>
        /// <param name="clientId">Identifier for the client.</param>
        /// <param name="clientVersion">Version of the client.</param>
        /// <returns>The instance.</returns>
        public static EventFactory GetInstance<T>(string clientId, string clientVersion) where T : EventFactory
        {
            try
            {
                return DoGetInstance(typeof(T), clientId, clientVersion);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(EventFactory))
                    .Fatal("Instance initialization error " + e);

                Logger.GetInstance(typeof(EventFactory))
                    .Info("Initializing " + typeof(DefaultEventFactory).FullName + "...");

                return new DefaultEventFactory(clientId, clientVersion);
            }
        }

        /// <summary>Does get an instance.</summary>
        /// <param name="type">Type of the event factory.</param>
        /// <param name="clientId">Identifier for the client.</param>
        /// <param name="clientVersion">Version of the client.</param>
        /// <returns>The instance.</returns>
        private static EventFactory DoGetInstance(Type type, string clientId, string clientVersion)
        {
            if (type == null)
            {
                throw new ArgumentException("Invalid arguments to get event factory instance");
            }

            string key = type.FullName + "_" + clientId;

            EventFactory instance = null;

            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(EventFactory))
                    .Info("Initializing " + key + "...");

                // The type needs a public (string, string) constructor. Without one, a
                // DefaultEventFactory is built and cached under the requested type's key, and
                // later calls for that key get it too.
                ConstructorInfo constructorInfo =
                    type.GetConstructor(new[] {typeof(string), typeof(string)});

                if (constructorInfo != null)
                {
                    instance = (EventFactory) constructorInfo.Invoke(new object[] {clientId, clientVersion});
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(EventFactory))
                    .Info("Initializing " + typeof(DefaultEventFactory).FullName + "[" + clientId + "]...");

                instance = new DefaultEventFactory(clientId, clientVersion);
            }

            // Only the first instance stored for a key is kept. An instance built concurrently is
            // still returned to its own caller.
            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }
            }

            return instance;
        }

        /// <summary>Gets an event.</summary>
        /// <param name="category">The category to get event.</param>
        /// <returns>The event.</returns>
        public Event GetEvent(string category)
        {
            // A null or blank category maps to "unknown_category".
            if (string.IsNullOrWhiteSpace(category))
            {
                return OnGetEvent("unknown_category");
            }

            return OnGetEvent(category);
        }

        /// <summary>Override to gets an event.</summary>
        /// <param name="category">The category to get event.</param>
        /// <returns>The event.</returns>
        protected abstract Event OnGetEvent(string category);
    }
}
