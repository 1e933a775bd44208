using System;
using System.Collections.Generic;
using System.Reflection;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Orbit
{
    /// <summary>
    /// Caches one factory per requested type. Register only changes which type the parameterless
    /// GetInstance resolves from then on.
    /// </summary>
    internal abstract class EventListenerFactory
    {
        private static Dictionary<string, EventListenerFactory> Instances { get; } = new Dictionary<string, EventListenerFactory>();

        private static readonly object InstancesLock = new object();

        private static Type _defaultType = typeof(DefaultEventListenerFactory);

        public static void Register<T>() where T : EventListenerFactory
        {
            _defaultType = typeof(T);
            Logger.GetInstance(typeof(EventListenerFactory)).Info("Registered default " + typeof(EventListenerFactory).Name + " type to " + _defaultType, "Register");
        }

        /// <summary>
        /// Any error while creating the instance is logged, and a new default factory is returned
        /// without being cached.
        /// </summary>
        public static EventListenerFactory GetInstance()
        {
            try
            {
                return DoGetInstance(_defaultType);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(EventListenerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
            }
            Logger.GetInstance(typeof(EventListenerFactory)).Info("Initializing " + typeof(DefaultEventListenerFactory).FullName + "...", "GetInstance");
            return new DefaultEventListenerFactory();
        }

        public static EventListenerFactory GetInstance<T>() where T : EventListenerFactory
        {
            try
            {
                return DoGetInstance(typeof(T));
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(EventListenerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
            }
            Logger.GetInstance(typeof(EventListenerFactory)).Info("Initializing " + typeof(DefaultEventListenerFactory).FullName + "...", "GetInstance");
            return new DefaultEventListenerFactory();
        }

        private static EventListenerFactory DoGetInstance(Type type)
        {
            // The cache key is the type's full name with a trailing underscore.
            var key = type.FullName + "_";
            EventListenerFactory instance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }
            if (instance == null)
            {
                Logger.GetInstance(typeof(EventListenerFactory)).Info("Initializing " + key + "...", "DoGetInstance");
                // Only a public parameterless constructor is looked up. Without one, the default
                // factory is built and cached under the requested type's key, so later calls also
                // get the default.
                var ci = type.GetConstructor(new Type[] { });
                if (ci != null)
                {
                    instance = (EventListenerFactory)ci.Invoke(new object[] { });
                }
            }
            if (instance == null)
            {
                Logger.GetInstance(typeof(EventListenerFactory)).Info("Initializing " + typeof(DefaultEventListenerFactory).FullName + "...", "DoGetInstance");
                instance = new DefaultEventListenerFactory();
            }
            // An entry already stored is never replaced.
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
        /// Returns null if creating the listener throws, so callers must check for null.
        /// </summary>
        public EventListener GetEventListener()
        {
            EventListener ret = null;
            try
            {
                ret = OnGetEventListener();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(EventListenerFactory)).Error(e.ToString(), "GetEventListener");
            }
            return ret;
        }

        protected abstract EventListener OnGetEventListener();
    }
}
