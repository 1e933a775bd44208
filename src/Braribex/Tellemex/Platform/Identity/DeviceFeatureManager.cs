/*
 * Resolves one device feature manager per concrete type, using a default type that Register can
 * replace, and caches it in a static dictionary guarded by a lock. A lookup checks the cache
 * first, then builds the type through its public parameterless constructor. It falls back to
 * DefaultDeviceFeatureManager when no such constructor exists or construction fails. Initialize,
 * GetDeviceFeatures and Dispose forward to abstract hooks, and subclasses push feature changes to
 * IProgress listeners through BroadcastFeatureChangedEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Braribex.Tellemex.Platform.Util;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Identity
{
    internal abstract class DeviceFeatureManager : IDisposable
    {
        /// <summary>
        /// Only later GetInstance calls use the new type; instances already cached under other type
        /// keys stay in the cache.
        /// </summary>
        public static void Register<T>() where T : DeviceFeatureManager
        {
            _defaultType = typeof(T);
            Logger.GetInstance(typeof(DeviceFeatureManager)).Info($"Registered default device feature manager type to {_defaultType}", "Register");
        }

        /// <summary>
        /// Any exception from the lookup, such as a constructor throwing inside Invoke or a failed
        /// cast, ends in a fresh DefaultDeviceFeatureManager that is logged but not cached, so each
        /// failing call builds a new one.
        /// </summary>
        public static DeviceFeatureManager GetInstance()
        {
            try
            {
                return DoGetInstance(_defaultType);
            }
            catch (Exception exp)
            {
                Logger.GetInstance(typeof(DeviceFeatureManager)).Fatal($"Instance initialization error: {exp}", "GetInstance");
                Logger.GetInstance(typeof(DeviceFeatureManager)).Info("Initializing " + typeof(DeviceFeatureManager).FullName + "...", "GetInstance");
                return new DefaultDeviceFeatureManager();
            }
        }

        private static DeviceFeatureManager DoGetInstance(Type type)
        {
            if (type == null)
            {
                throw new ArgumentException("Invalid arguments to get device feature manager instance");
            }

            // The key holds only the type name, so each type maps to one shared instance; for
            // example, every lookup of a type named A.B uses the key "A.B_".
            var instanceKey = type.FullName + "_";
            DeviceFeatureManager instance = null;
            lock (InstanceLock)
            {
                if (Instances.ContainsKey(instanceKey))
                {
                    instance = Instances[instanceKey];
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(DeviceFeatureManager)).Info("Initializing " + instanceKey + "...", "DoGetInstance");
                // An empty type array matches only a public parameterless constructor, so a
                // subclass with just a protected one yields null, and the default manager is then
                // cached under the requested type's key.
                var constructor = type.GetConstructor(new Type[] { });
                if (constructor != null)
                {
                    instance = (DeviceFeatureManager)constructor.Invoke(new object[] { });
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(DeviceFeatureManager)).Info("Initializing " + typeof(DefaultDeviceFeatureManager).FullName + "...", "DoGetInstance");
                instance = new DefaultDeviceFeatureManager();
            }

            // The instance is added only while the key is still absent, and an existing entry is
            // not replaced.
            lock (InstanceLock)
            {
                if (!Instances.ContainsKey(instanceKey))
                {
                    Instances.Add(instanceKey, instance);
                }
            }

            return instance;
        }

        /// <summary>
        /// The list has no lock, so callers must not add, remove or broadcast from several threads
        /// at once.
        /// </summary>
        private readonly List<IProgress<IReadOnlyList<DeviceFeatureInfo>>> _featureChangedListeners = new List<IProgress<IReadOnlyList<DeviceFeatureInfo>>>();

        private static Dictionary<string, DeviceFeatureManager> Instances { get; } = new Dictionary<string, DeviceFeatureManager>();

        private static Type _defaultType = typeof(DefaultDeviceFeatureManager);

        private static readonly object InstanceLock = new object();

        public void AddFeatureChangedListener(IProgress<IReadOnlyList<DeviceFeatureInfo>> listener)
        {
            _featureChangedListeners.Add(listener);
        }

        public void RemoveFeatureChangedListener(IProgress<IReadOnlyList<DeviceFeatureInfo>> listener)
        {
            _featureChangedListeners.Remove(listener);
        }

        public void Initialize(DeviceFeatureConfig config)
        {
            OnInitialize(config);
        }

        public IReadOnlyList<DeviceFeatureInfo> GetDeviceFeatures()
        {
            return OnGetDeviceFeatures();
        }

        protected abstract void OnInitialize(DeviceFeatureConfig config);

        protected abstract IReadOnlyList<DeviceFeatureInfo> OnGetDeviceFeatures();

        public void Dispose()
        {
            OnDispose();
        }

        /// <summary>
        /// The loop runs over a snapshot made by ToList, so removing a failing listener inside the
        /// loop does not break the enumeration. A listener whose Report throws is logged and
        /// dropped, and the remaining listeners still get the update.
        /// </summary>
        protected void BroadcastFeatureChangedEvent(IReadOnlyList<DeviceFeatureInfo> updatedFeatures)
        {
            if (this._featureChangedListeners == null)
            {
                return;
            }

            foreach (var cb in this._featureChangedListeners.ToList())
            {
                try
                {
                    cb.Report(updatedFeatures);
                }
                catch (Exception exp)
                {
                    Logger.GetInstance(typeof(DeviceFeatureManager)).Error("BroadcastFeatureChangedEvent error, will remove this listener.", exp, "BroadcastFeatureChangedEvent");
                    _featureChangedListeners.Remove(cb);
                }
            }
        }

        protected DeviceFeatureManager()
        {
        }

        protected abstract void OnDispose();

        public abstract class DeviceFeatureConfig
        {
            public string DeviceId { get; set; } = string.Empty;

            protected DeviceFeatureConfig()
            {
            }
        }

        public class DeviceFeatureInfo
        {
            public DeviceFeatureInfo()
            {
            }

            /// <summary>
            /// Features is copied into a new dictionary, so edits to the copy leave the source
            /// unchanged; a null source throws NullReferenceException and a null Features throws
            /// ArgumentNullException.
            /// </summary>
            public DeviceFeatureInfo(DeviceFeatureInfo featureInfo)
            {
                Name = featureInfo.Name;
                Features = new Dictionary<string, string>(featureInfo.Features);
            }

            public string Name { get; set; } = string.Empty;
            public Dictionary<string, string> Features { get; set; } = new Dictionary<string, string>();
        }
    }
}
