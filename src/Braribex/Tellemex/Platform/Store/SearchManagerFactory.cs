/*
 * Picks a SearchManagerFactory subclass by type, keeps one instance per type, and asks that
 * instance for a SearchManager for a target platform. Register changes the default type used by
 * the parameterless GetInstance, and both GetInstance overloads go through DoGetInstance.
 * DoGetInstance reuses a cached instance keyed by full type name, or builds one with a public
 * parameterless constructor, falling back to DefaultSearchManagerFactory. Failures while creating
 * factories or managers are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Store
{
    internal abstract class SearchManagerFactory
    {
        /// <summary>
        /// Read by the parameterless GetInstance and replaced by Register; a new value affects only
        /// later lookups.
        /// </summary>
        private static Type _defaultType = typeof(DefaultSearchManagerFactory);

        /// <summary>
        /// Keyed by Type.FullName; a type whose FullName is null is stored under the empty-string
        /// key.
        /// </summary>
        private static Dictionary<string, SearchManagerFactory> Instances { get; } =
            new Dictionary<string, SearchManagerFactory>();

        private static readonly object InstancesLock = new object();

        /// <summary>
        /// Creates nothing; the registered type is only constructed on the next parameterless
        /// GetInstance call.
        /// </summary>
        public static void Register<T>() where T : SearchManagerFactory
        {
            _defaultType = typeof(T);
            Logger.GetInstance(typeof(SearchManagerFactory)).Info(
                "Registered default " + typeof(SearchManagerFactory).Name + " type to " + _defaultType,
                nameof(Register));
        }

        public static SearchManagerFactory GetInstance()
        {
            // Any exception yields a fresh DefaultSearchManagerFactory that is not cached, so
            // callers never receive null.
            try
            {
                return DoGetInstance(_defaultType);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SearchManagerFactory)).Fatal("Instance initialization error: " + e,
                    nameof(GetInstance));
                Logger.GetInstance(typeof(SearchManagerFactory)).Info(
                    "Initializing " + typeof(DefaultSearchManagerFactory).FullName + "...", nameof(GetInstance));

                return new DefaultSearchManagerFactory();
            }
        }

        public static SearchManagerFactory GetInstance<T>() where T : SearchManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T));
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SearchManagerFactory)).Fatal("Instance initialization error: " + e,
                    nameof(GetInstance));
                Logger.GetInstance(typeof(SearchManagerFactory)).Info(
                    "Initializing " + typeof(DefaultSearchManagerFactory).FullName + "...", nameof(GetInstance));

                return new DefaultSearchManagerFactory();
            }
        }

        private static SearchManagerFactory DoGetInstance(Type type)
        {
            var fullName = type.FullName ?? "";
            SearchManagerFactory factory = null;
            // Lookup and insert take the lock separately, so two threads may both construct; each
            // gets its own instance, but only the first one added is cached.
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(fullName))
                {
                    factory = Instances[fullName];
                }
            }

            if (factory == null)
            {
                Logger.GetInstance(typeof(SearchManagerFactory)).Info("Initializing " + fullName + "...",
                    nameof(DoGetInstance));
                // An empty type array matches only a public parameterless constructor; without
                // one, factory stays null and the fallback below applies.
                var constructorInfo = type.GetConstructor(new Type[] { });
                if (constructorInfo != null)
                {
                    factory = (SearchManagerFactory) constructorInfo.Invoke(new object[] { });
                }
            }

            if (factory == null)
            {
                Logger.GetInstance(typeof(SearchManagerFactory)).Info(
                    "Initializing " + typeof(DefaultSearchManagerFactory).FullName + "...",
                    nameof(DoGetInstance));
                factory = new DefaultSearchManagerFactory();
            }

            // The fallback is cached under the requested type's name, so later requests for that
            // type return the default factory without retrying construction.
            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(fullName))
                {
                    Instances.Add(fullName, factory);
                }
            }

            return factory;
        }

        protected abstract SearchManager OnGetSearchManager(TargetPlatform targetPlatform);

        /// <summary>
        /// Returns null if the subclass override throws, after logging the exception, so callers
        /// must check the result.
        /// </summary>
        public SearchManager GetSearchManager(TargetPlatform targetPlatform)
        {
            SearchManager manager = null;
            try
            {
                manager = OnGetSearchManager(targetPlatform);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SearchManagerFactory)).Error(e.ToString(), nameof(GetSearchManager));
            }

            return manager;
        }

        public enum TargetPlatform
        {
            All,
            Windows,
            Android
        }
    }
}
