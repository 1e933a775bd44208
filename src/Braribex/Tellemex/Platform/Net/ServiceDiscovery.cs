/*
 * Defines the two roles of a service-discovery scheme: a Provider that announces service URIs
 * tagged with service types, and a Client that accepts a list of service types and raises an event
 * for each endpoint it is handed. Each role keeps its own lock-guarded cache of instances, keyed
 * by a type's full name plus an underscore, and a replaceable default type that the parameterless
 * GetInstance builds. Every public operation wraps a protected abstract hook in try/catch, logs
 * any exception and returns false or a dictionary instead of throwing. When the requested type
 * cannot be built, a UdpBroadcastServiceDiscovery implementation is returned in its place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Net
{
    /// <summary>
    /// Serves only as a container that groups the enum, the endpoint record and the two abstract
    /// roles under one name.
    /// </summary>
    internal class ServiceDiscovery
    {
        #region Enums

        /// <summary>
        /// Each member carries a DescriptionAttribute string, which code reading that attribute can
        /// use as the member's short text form instead of the enum name.
        /// </summary>
        public enum ServiceType
        {
            [Description("unknown")] Unknown = 0,
            [Description("ls")] LanStreaming = 1
        }

        #endregion

        #region Classes

        /// <summary>
        /// Plain mutable record of one discovered endpoint; every property may be left null, so
        /// consumers must check TypeList and Location before use.
        /// </summary>
        public class EndPoint
        {
            #region Properties

            public IPAddress Address { get; set; }
            public string HostName { get; set; }
            public Uri Location { get; set; }
            public List<ServiceType> TypeList { get; set; }

            #endregion
        }

        /// <summary>
        /// Subclasses supply the On* hooks; callers use the public wrappers, which turn hook
        /// exceptions into logged errors and a false or default result.
        /// </summary>
        public abstract class Provider
        {
            #region Variables

            /// <summary>
            /// A single lock shared by all Provider types, guarding only the Instances cache below.
            /// </summary>
            private static readonly object InstancesLock = new object();

            /// <summary>
            /// Used by the parameterless GetInstance; it starts as the UDP broadcast provider until
            /// Register&lt;T&gt; replaces it.
            /// </summary>
            private static Type _defaultType = typeof(UdpBroadcastServiceDiscovery.Provider);

            #endregion

            #region Properties

            /// <summary>
            /// Maps a type's full name plus an underscore to its instance, so each concrete type is
            /// built at most once through DoGetInstance once it has been cached.
            /// </summary>
            private static Dictionary<string, Provider> Instances { get; } =
                new Dictionary<string, Provider>();

            #endregion

            #region Constructors

            protected Provider()
            {
            }

            #endregion

            #region Methods

            /// <summary>
            /// Swaps the default type with no lock and no effect on the cache: instances already
            /// stored remain, and only later GetInstance() calls build or look up the new type.
            /// </summary>
            public static void Register<T>() where T : Provider
            {
                _defaultType = typeof(T);
                Logger.GetInstance(typeof(Provider))
                    .Info($"Registered default {typeof(Provider).Name} type to {_defaultType}",
                        "Register");
            }

            /// <summary>
            /// On any exception from DoGetInstance the error is logged as fatal and a new UDP
            /// broadcast provider is returned; that fallback object is not put in the cache, so
            /// each failing call builds another one.
            /// </summary>
            public static Provider GetInstance()
            {
                try
                {
                    return DoGetInstance(_defaultType);
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(Provider))
                        .Fatal($"Instance initialization error {ex}", "GetInstance");

                    Logger.GetInstance(typeof(Provider))
                        .Info($"Initializing {typeof(UdpBroadcastServiceDiscovery.Provider).FullName}...",
                            "GetInstance");

                    return new UdpBroadcastServiceDiscovery.Provider();
                }
            }

            /// <summary>
            /// Same flow as GetInstance() but for an explicit type, leaving the registered default
            /// untouched.
            /// </summary>
            public static Provider GetInstance<T>() where T : Provider
            {
                try
                {
                    return DoGetInstance(typeof(T));
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(Provider))
                        .Fatal(
                            $"Instance initialization error: {ex}",
                            "GetInstance");

                    Logger.GetInstance(typeof(Provider))
                        .Info(
                            $"Initializing {typeof(UdpBroadcastServiceDiscovery.Provider).FullName}...",
                            "GetInstance");

                    return new UdpBroadcastServiceDiscovery.Provider();
                }
            }

            /// <summary>
            /// Looks the type up in the cache, builds it through its public parameterless
            /// constructor if absent, falls back to the UDP provider when no such constructor
            /// exists, and stores the result under the type's key.
            /// </summary>
            private static Provider DoGetInstance(Type type)
            {
                // Only reachable with a null type; the throw lands in the caller's catch, which
                // returns the UDP fallback.
                if (type == null)
                {
                    throw new ArgumentException(
                        $"Invalid arguments to get {typeof(Provider).Name} instance");
                }

                // Example: GetInstance<Provider>() gives the key
                // "Braribex.Tellemex.Platform.Net.ServiceDiscovery+Provider_", since nested type
                // names use a plus sign.
                var typeName = type.FullName + "_";
                Provider instance = null;

                // The lock is held only for the lookup, so construction below runs outside it and
                // two threads can build the same type at once.
                lock (InstancesLock)
                {
                    if (Instances.ContainsKey(typeName))
                    {
                        instance = Instances[typeName];
                    }
                }

                if (instance == null)
                {
                    Logger.GetInstance(typeof(Provider))
                        .Info("Initializing " + typeName + "...",
                            "DoGetInstance");

                    // Only public instance constructors are searched, so an abstract type such as
                    // Provider itself, whose constructor is protected, yields null here.
                    var constructor = type
                        .GetConstructor(new Type[] { });

                    if (constructor != null)
                    {
                        // The constructor's own exceptions surface wrapped in
                        // TargetInvocationException and propagate to GetInstance's catch.
                        instance = (Provider) constructor
                            .Invoke(new object[] { });
                    }
                }

                // Reached when no usable constructor was found; the UDP provider is then cached
                // under the requested type's key, so later calls for that type get the same
                // fallback object.
                if (instance == null)
                {
                    Logger.GetInstance(typeof(Provider))
                        .Info(
                            "Initializing " + typeof(UdpBroadcastServiceDiscovery.Provider).FullName + "...",
                            "DoGetInstance");

                    instance = new UdpBroadcastServiceDiscovery.Provider();
                }

                lock (InstancesLock)
                {
                    // If another thread stored an instance for this key between the two locks,
                    // that stored one is kept and this call returns the object it built itself.
                    if (!Instances.ContainsKey(typeName))
                    {
                        Instances.Add(typeName, instance);
                    }
                }

                return instance;
            }

            /// <summary>
            /// Starts from an empty dictionary so a throwing hook yields an empty result; if the
            /// hook returns null, null is passed through.
            /// </summary>
            public Dictionary<string, string> CopyOptions()
            {
                var copiedOptions = new Dictionary<string, string>();

                try
                {
                    copiedOptions = OnCopyOptions();
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(Provider))
                        .Error(ex.ToString(), "CopyOptions");
                }

                return copiedOptions;
            }

            protected abstract Dictionary<string, string> OnCopyOptions();

            /// <summary>
            /// Any exception from the hook is reported as not running.
            /// </summary>
            public bool IsRunning()
            {
                var result = false;

                try
                {
                    result = OnIsRunning();
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(Provider))
                        .Error(ex.ToString(), "IsRunning");
                }

                return result;
            }

            protected abstract bool OnIsRunning();

            /// <summary>
            /// Unlike Client.SetOptions, a null options dictionary is passed to the hook rather
            /// than rejected here.
            /// </summary>
            public bool SetOptions(Dictionary<string, string> options)
            {
                var result = false;

                try
                {
                    result = OnSetOptions(options);
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(Provider))
                        .Error(ex.ToString(), "SetOptions");
                }

                return result;
            }

            protected abstract bool OnSetOptions(Dictionary<string, string> options);

            /// <summary>
            /// Null arguments are rejected before the hook runs; an empty type list is still passed
            /// through.
            /// </summary>
            public bool RegisterService(Uri serviceUri, List<ServiceType> serviceTypeList)
            {
                if (serviceUri == null)
                {
                    return false;
                }

                if (serviceTypeList == null)
                {
                    return false;
                }

                var result = false;

                try
                {
                    result = OnRegisterService(serviceUri, serviceTypeList);
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(Provider))
                        .Error(ex.ToString(), "RegisterService");
                }

                return result;
            }

            protected abstract bool OnRegisterService(Uri serviceUri,
                List<ServiceType> serviceTypeList);

            /// <summary>
            /// False means either the hook reported failure or it threw; the two cases are told
            /// apart only by the log.
            /// </summary>
            public bool Start()
            {
                var result = false;

                try
                {
                    result = OnStart();
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(Provider))
                        .Error(ex.ToString(), "Start");
                }

                return result;
            }

            protected abstract bool OnStart();

            /// <summary>
            /// Like Start, returns false both when the hook reports failure and when it throws.
            /// </summary>
            public bool Stop()
            {
                var result = false;

                try
                {
                    result = OnStop();
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(Provider))
                        .Error(ex.ToString(), "Stop");
                }

                return result;
            }

            protected abstract bool OnStop();

            /// <summary>
            /// A null URI returns false without calling the hook; the public name and the hook name
            /// differ in casing.
            /// </summary>
            public bool UnRegisterService(Uri serviceUri)
            {
                if (serviceUri == null)
                {
                    return false;
                }

                var result = false;

                try
                {
                    result = OnUnregisterService(serviceUri);
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(Provider))
                        .Error(ex.ToString(), "UnRegisterService");
                }

                return result;
            }

            protected abstract bool OnUnregisterService(Uri serviceUri);

            #endregion
        }

        /// <summary>
        /// Mirrors Provider's instance cache and default-type handling, adding an event through
        /// which subclasses publish received endpoints.
        /// </summary>
        public abstract class Client
        {
            #region Variables

            /// <summary>
            /// Separate from Provider's lock, so the two caches never block each other.
            /// </summary>
            private static readonly object InstancesLock = new object();

            /// <summary>
            /// Used by the parameterless GetInstance; it starts as the UDP broadcast client until
            /// Register&lt;T&gt; replaces it.
            /// </summary>
            private static Type _defaultType = typeof(UdpBroadcastServiceDiscovery.Client);

            #endregion

            #region Delegates

            /// <summary>
            /// Raised on a thread-pool thread by NotifyEndPointReceived, never on the thread that
            /// found the endpoint.
            /// </summary>
            public event Action<EndPoint> OnEndPointReceived;

            #endregion

            #region Properties

            /// <summary>
            /// Maps a type's full name plus an underscore to its Client instance, in the same way
            /// as Provider's cache.
            /// </summary>
            private static Dictionary<string, Client> Instances { get; } =
                new Dictionary<string, Client>();

            #endregion

            #region Constructors

            protected Client()
            {
            }

            #endregion

            #region Methods

            /// <summary>
            /// As for Provider, the new default applies only to later GetInstance() calls and
            /// leaves cached clients in place.
            /// </summary>
            public static void Register<T>() where T : Client
            {
                _defaultType = typeof(T);
                Logger.GetInstance(typeof(Client))
                    .Info($"Registered default {typeof(Client).Name} type to {_defaultType}",
                        "Register");
            }

            /// <summary>
            /// Falls back to a new, uncached UDP broadcast client when DoGetInstance throws.
            /// </summary>
            public static Client GetInstance()
            {
                try
                {
                    return DoGetInstance(_defaultType);
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(Client))
                        .Fatal($"Instance initialization error {ex}", "GetInstance");

                    Logger.GetInstance(typeof(Client))
                        .Info($"Initializing {typeof(UdpBroadcastServiceDiscovery.Client).FullName}...",
                            "GetInstance");

                    return new UdpBroadcastServiceDiscovery.Client();
                }
            }

            /// <summary>
            /// Same fallback as GetInstance() but for an explicit type, leaving the registered
            /// default untouched.
            /// </summary>
            public static Client GetInstance<T>() where T : Client
            {
                try
                {
                    return DoGetInstance(typeof(T));
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(Client))
                        .Fatal(
                            $"Instance initialization error: {ex}",
                            "GetInstance");

                    Logger.GetInstance(typeof(Client))
                        .Info(
                            $"Initializing {typeof(UdpBroadcastServiceDiscovery.Client).FullName}...",
                            "GetInstance");

                    return new UdpBroadcastServiceDiscovery.Client();
                }
            }

            /// <summary>
            /// Same lookup, build and fallback sequence as Provider.DoGetInstance, with
            /// UdpBroadcastServiceDiscovery.Client as the fallback type.
            /// </summary>
            private static Client DoGetInstance(Type type)
            {
                if (type == null)
                {
                    throw new ArgumentException(
                        $"Invalid arguments to get {typeof(Client).Name} instance");
                }

                var typeName = type.FullName + "_";
                Client instance = null;

                lock (InstancesLock)
                {
                    if (Instances.ContainsKey(typeName))
                    {
                        instance = Instances[typeName];
                    }
                }

                if (instance == null)
                {
                    Logger.GetInstance(typeof(Client))
                        .Info("Initializing " + typeName + "...",
                            "DoGetInstance");

                    // Abstract client types have no public parameterless constructor, so this
                    // yields null and the UDP fallback is used.
                    var constructor = type
                        .GetConstructor(new Type[] { });

                    if (constructor != null)
                    {
                        instance = (Client) constructor
                            .Invoke(new object[] { });
                    }
                }

                if (instance == null)
                {
                    Logger.GetInstance(typeof(Client))
                        .Info(
                            "Initializing " + typeof(UdpBroadcastServiceDiscovery.Client).FullName + "...",
                            "DoGetInstance");

                    instance = new UdpBroadcastServiceDiscovery.Client();
                }

                // Keeps any instance another thread stored first; this call still returns its own
                // object.
                lock (InstancesLock)
                {
                    if (!Instances.ContainsKey(typeName))
                    {
                        Instances.Add(typeName, instance);
                    }
                }

                return instance;
            }

            /// <summary>
            /// Returns an empty dictionary when the hook throws, and whatever the hook returned
            /// otherwise, including null.
            /// </summary>
            public Dictionary<string, string> CopyOptions()
            {
                var copiedOptions = new Dictionary<string, string>();

                try
                {
                    copiedOptions = OnCopyOptions();
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(Client))
                        .Error(ex.ToString(), "CopyOptions");
                }

                return copiedOptions;
            }

            protected abstract Dictionary<string, string> OnCopyOptions();

            public bool IsRunning()
            {
                var result = false;

                try
                {
                    result = OnIsRunning();
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(Client))
                        .Error(ex.ToString(), "IsRunning");
                }

                return result;
            }

            protected abstract bool OnIsRunning();

            /// <summary>
            /// Subclasses call this for each endpoint they receive; null endpoints are dropped
            /// silently.
            /// </summary>
            protected void NotifyEndPointReceived(EndPoint endPoint)
            {
                if (endPoint == null)
                {
                    return;
                }

                // Each notification is queued as its own task, so the caller does not wait for
                // handlers, handlers for different endpoints may run concurrently and out of
                // order, and a handler's exception is logged rather than reaching the subclass.
                Task.Run(() =>
                {
                    try
                    {
                        // The event is read inside the task, so subscribers added or removed after
                        // the call but before the task runs affect who is notified.
                        OnEndPointReceived?.Invoke(endPoint);
                    }
                    catch (Exception ex)
                    {
                        Logger.GetInstance(typeof(Client))
                            .Error(ex.ToString(), "NotifyEndPointReceived");
                    }
                });
            }

            /// <summary>
            /// A null list is rejected without reaching the hook; what the hook does with the types
            /// is up to the subclass.
            /// </summary>
            public bool RegisterServiceTypeList(List<ServiceType> serviceTypeList)
            {
                if (serviceTypeList == null)
                {
                    return false;
                }

                var result = false;

                try
                {
                    result = OnRegisterServiceTypeList(serviceTypeList);
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(Client))
                        .Error(ex.ToString(), "RegisterServiceTypeList");
                }

                return result;
            }

            protected abstract bool OnRegisterServiceTypeList(List<ServiceType> serviceTypeList);

            /// <summary>
            /// Null options are rejected here and return false without calling the hook.
            /// </summary>
            public bool SetOptions(Dictionary<string, string> options)
            {
                if (options == null)
                {
                    return false;
                }

                var result = false;

                try
                {
                    result = OnSetOptions(options);
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(Client))
                        .Error(ex.ToString(), "SetOptions");
                }

                return result;
            }

            protected abstract bool OnSetOptions(Dictionary<string, string> options);

            /// <summary>
            /// Returns false when the hook reports failure or throws; only the log shows which
            /// happened.
            /// </summary>
            public bool Start()
            {
                var result = false;

                try
                {
                    result = OnStart();
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(Client))
                        .Error(ex.ToString(), "Start");
                }

                return result;
            }

            protected abstract bool OnStart();

            /// <summary>
            /// Returns false when the hook reports failure or throws, so a false result alone does
            /// not show whether the client stopped.
            /// </summary>
            public bool Stop()
            {
                var result = false;

                try
                {
                    result = OnStop();
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(Client))
                        .Error(ex.ToString(), "Stop");
                }

                return result;
            }

            protected abstract bool OnStop();

            #endregion
        }

        #endregion
    }
}
