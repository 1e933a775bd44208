using System;
using System.Collections.Generic;
using System.Reflection;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Event
{
    /// <summary>Event session factory.</summary>
    internal abstract class EventSessionFactory
    {
        /// <summary>
        /// Used by the non-generic GetInstance. Register&lt;T&gt; affects only later calls, and
        /// instances already cached stay in Instances.
        /// </summary>
        private static Type _defaultType = typeof(DefaultEventSessionFactory);

        /// <summary>Initializes a new instance of the <see cref="EventSessionFactory"/> class.</summary>
        /// <param name="clientId">Identifier for the client.</param>
        protected EventSessionFactory(string clientId)
        {
            if (!string.IsNullOrWhiteSpace(clientId))
            {
                ClientId = clientId;
            }
        }

        /// <summary>Gets the identifier of the client.</summary>
        /// <value>The identifier of the client.</value>
        public string ClientId { get; } = "unknown_client_id";

        private static Dictionary<string, EventSessionFactory> Instances { get; } =
            new Dictionary<string, EventSessionFactory>();

        private static readonly object InstancesLock = new object();

        /// <summary>Registers default EventSessionFactory type that used for GetInstance</summary>
        /// <typeparam name="T">Type of the event session factory.</typeparam>
        public static void Register<T>() where T : EventSessionFactory
        {
            _defaultType = typeof(T);

            Logger.GetInstance(typeof(EventSessionFactory))
                .Info("Registered default event session factory type to " + _defaultType);
        }

        /// <summary>Gets an instance.</summary>
        /// <param name="clientId">Identifier for the client.</param>
        /// <returns>The instance.</returns>
        public static EventSessionFactory GetInstance(string clientId)
        {
            try
            {
                // Any failure falls back to a new DefaultEventSessionFactory that is not cached.
                // Sessions tracked by that fallback are therefore lost on the next call.
                return DoGetInstance(_defaultType, clientId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(EventSessionFactory))
                    .Fatal("Instance initialization error " + e);

                Logger.GetInstance(typeof(EventSessionFactory))
                    .Info("Initializing " + typeof(DefaultEventSessionFactory).FullName + "...");

                return new DefaultEventSessionFactory(clientId);
            }
        }

        /// <summary>Gets an instance.</summary>
        /// <typeparam name="T">Type of the event session factory.</typeparam>
        /// <param name="clientId">Identifier for the client.</param>
        /// <returns>The instance.</returns>
        public static EventSessionFactory GetInstance<T>(string clientId) where T : EventSessionFactory
        {
            try
            {
                return DoGetInstance(typeof(T), clientId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(EventSessionFactory))
                    .Fatal("Instance initialization error " + e);

                Logger.GetInstance(typeof(EventSessionFactory))
                    .Info("Initializing " + typeof(DefaultEventSessionFactory).FullName + "...");

                return new DefaultEventSessionFactory(clientId);
            }
        }

        /// <summary>Does get an instance.</summary>
        /// <param name="type">Type of the event session factory.</param>
        /// <param name="clientId">Identifier for the client.</param>
        /// <returns>The instance.</returns>
        private static EventSessionFactory DoGetInstance(Type type, string clientId)
        {
            if (type == null)
            {
                throw new ArgumentException("Invalid arguments to get event session factory instance");
            }

            // Cache keyed by the type's full name, "_" and the client id as passed. This gives one
            // shared session map per type and client.
            string key = type.FullName + "_" + clientId;

            EventSessionFactory instance = null;

            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(EventSessionFactory))
                    .Info("Initializing " + key + "...");

                // The type needs a public constructor taking only the client id. Without one, a
                // DefaultEventSessionFactory is built and cached under the requested type's key,
                // so later calls for that key receive it.
                ConstructorInfo constructorInfo =
                    type.GetConstructor(new[] {typeof(string)});

                if (constructorInfo != null)
                {
                    instance = (EventSessionFactory) constructorInfo.Invoke(new object[] {clientId});
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(EventSessionFactory))
                    .Info(
                        "Initializing " + typeof(DefaultEventSessionFactory).FullName + "[" + clientId + "]...");

                instance = new DefaultEventSessionFactory(clientId);
            }

            // The first instance stored for a key wins. An instance built concurrently is still
            // returned to its own caller.
            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }
            }

            return instance;
        }

        /// <summary>Gets an event session identifier.</summary>
        /// <param name="previousSessionId">Identifier for the previous session.</param>
        /// <returns>The event session identifier.</returns>
        public string GetEventSessionId(string previousSessionId)
        {
            // Without revival, an expired id is replaced by a new one.
            return GetEventSessionId(previousSessionId, false);
        }

        /// <summary>Gets an event session identifier.</summary>
        /// <param name="previousSessionId">Identifier for the previous session.</param>
        /// <param name="shouldRevive">true to should revive.</param>
        /// <returns>The event session identifier.</returns>
        public string GetEventSessionId(string previousSessionId, bool shouldRevive)
        {
            // There is no blank check or try/catch here, so blank ids are left to the hook and
            // exceptions from it reach the caller.
            return OnGetEventSessionId(previousSessionId, shouldRevive);
        }

        /// <summary>Queries if event session is alive.</summary>
        /// <param name="sessionId">Identifier for the session.</param>
        /// <returns>true if event session alive, false if not.</returns>
        public bool IsEventSessionAlive(string sessionId)
        {
            // A null or blank id is never alive, and the hook is not called.
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return false;
            }

            var result = false;

            try
            {
                // A failing hook reads as "not alive".
                result = OnIsEventSessionAlive(sessionId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(EventSessionFactory)).Error(e.ToString());
            }

            return result;
        }

        /// <summary>Creates a new event session identifier.</summary>
        /// <returns>The new event session identifier.</returns>
        public string NewEventSessionId()
        {
            // Exceptions from the hook reach the caller.
            return OnNewEventSessionId();
        }

        /// <summary>Override to gets an event session identifier.</summary>
        /// <param name="previousSessionId">Identifier for the previous session.</param>
        /// <param name="shouldRevive">true to should revive.</param>
        /// <returns>The event session identifier.</returns>
        protected abstract string OnGetEventSessionId(string previousSessionId, bool shouldRevive);

        /// <summary>Override to queries if event session is alive.</summary>
        /// <param name="sessionId">Identifier for the session.</param>
        /// <returns>true if event session alive, false if not.</returns>
        protected abstract bool OnIsEventSessionAlive(string sessionId);

        /// <summary>Override to creates a new event session identifier.</summary>
        /// <returns>The new event session identifier.</returns>
        protected abstract string OnNewEventSessionId();
    }
}
