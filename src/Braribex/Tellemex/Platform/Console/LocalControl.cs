/*
 * Defines the local console control layer: a status enum, result holders, a JSON message request,
 * and two abstract bases, Client and Provider, that callers get by name through a per-type cache.
 * Register<T> sets the type that the name-only GetInstance builds, while GetInstance<T> picks the
 * type for one call; both fall back to DefaultLocalControl.DefaultClient or DefaultProvider when
 * building fails. The public methods on Client and Provider wrap the protected On... hooks that
 * subclasses implement, logging any exception and returning a default result or false instead of
 * throwing. MessageRequest turns a channel's JSON output into verb, resource, header and body, and
 * its ToString writes them back under the same keys.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Braribex.Vita.Core.Diagnostics;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Runtime;

namespace Braribex.Tellemex.Platform.Console
{
    internal class LocalControl
    {
        /// <summary>
        /// Outcome codes carried by each of the three result classes below. Unknown is the first
        /// member, so a result created without setting Status reports Unknown.
        /// </summary>
        public enum ClientGenericStatus
        {
            Unknown,
            Ok,
            InvalidData,
            InvalidResponse,
            ConnectionNotReady,
            InsufficientPermission,
            NotAvailable,
            PermissionCheckPending,
        }

        /// <summary>
        /// Base for local clients. Subclasses supply the On... hooks and need a public constructor
        /// taking one string so that DoGetInstance can build them through reflection.
        /// </summary>
        public abstract class Client
        {
            /// <summary>
            /// Cache of built clients, guarded by InstancesLock. The key is the full type name plus
            /// "_name_" plus the name, so one name under two types gives two instances.
            /// </summary>
            private static readonly Dictionary<string, Client> Instances = new Dictionary<string, Client>();
            private static readonly object InstancesLock = new object();
            /// <summary>
            /// Starts as the abstract Client itself, whose only constructor is protected. Until
            /// Register&lt;T&gt; runs, the public-constructor lookup finds nothing, so
            /// GetInstance(name) yields a DefaultClient.
            /// </summary>
            private static Type _defaultType = typeof(Client);

            /// <summary>
            /// A null name leaves Name at its empty-string default.
            /// </summary>
            protected Client(string name)
            {
                if (name != null)
                {
                    Name = name;
                }
            }

            protected string Name { get; set; } = string.Empty;

            /// <summary>
            /// Not locked. Only later GetInstance(name) calls are affected, and instances already
            /// cached under the previous type stay cached under that type's key.
            /// </summary>
            public static void Register<T>() where T : Client
            {
                _defaultType = typeof(T);

                Logger.GetInstance(typeof(Client)).Info("Registered default " + typeof(Client).Name +
                                                        " type to " + _defaultType, "Register");
            }

            /// <summary>
            /// Null or empty names return null, and any other name goes through DoGetInstance with
            /// the registered type. A whitespace-only name such as " " passes this check but makes
            /// DoGetInstance throw, so the catch returns a new DefaultClient that is not cached.
            /// </summary>
            public static Client GetInstance(string name)
            {
                if (string.IsNullOrEmpty(name))
                {
                    return null;
                }

                try
                {
                    return DoGetInstance(_defaultType, name);
                }
                catch (Exception exception)
                {
                    // Any failure is logged as fatal and replaced by a fresh DefaultClient,
                    // including a constructor exception that reflection wraps in
                    // TargetInvocationException. Each failing call builds another one.
                    Logger.GetInstance(typeof(Client)).Fatal("Instance initialization error: " + exception,
                        "GetInstance");
                    Logger.GetInstance(typeof(Client)).Info("Initializing " +
                                                            typeof(DefaultLocalControl.DefaultClient).FullName +
                                                            "...", "GetInstance");
                    return new DefaultLocalControl.DefaultClient(name);
                }
            }

            /// <summary>
            /// Works like GetInstance(name), but builds type T for this call only and leaves the
            /// registered default unchanged.
            /// </summary>
            public static Client GetInstance<T>(string name) where T : Client
            {
                if (string.IsNullOrEmpty(name))
                {
                    return null;
                }

                try
                {
                    return DoGetInstance(typeof(T), name);
                }
                catch (Exception exception)
                {
                    Logger.GetInstance(typeof(Client)).Fatal("Instance initialization error: " + exception,
                        "GetInstance");
                    Logger.GetInstance(typeof(Client)).Info("Initializing " +
                                                            typeof(DefaultLocalControl.DefaultClient).FullName +
                                                            "...", "GetInstance");
                    return new DefaultLocalControl.DefaultClient(name);
                }
            }

            /// <summary>
            /// Checks the cache first, builds only on a miss, then stores the result, so repeated
            /// calls with the same type and name share one instance. Example: type
            /// LocalControl.Client with name main gives the key
            /// "Braribex.Tellemex.Platform.Console.LocalControl+Client_name_main".
            /// </summary>
            private static Client DoGetInstance(Type type, string name)
            {
                if (type == null || string.IsNullOrWhiteSpace(name))
                {
                    throw new ArgumentException("Invalid arguments to get " + typeof(Client).Name + " instance");
                }

                var key = type.FullName + "_name_" + name;
                Client instance = null;
                // The lock covers only the lookup and the insert, not construction. If two threads
                // miss at once, each builds an instance; the later insert is skipped and that
                // caller keeps its own uncached instance.
                lock (InstancesLock)
                {
                    if (Instances.ContainsKey(key))
                    {
                        instance = Instances[key];
                    }
                }

                if (instance == null)
                {
                    Logger.GetInstance(typeof(Client)).Info("Initializing " + key + "...", "DoGetInstance");
                    // Only a public instance constructor taking exactly one string matches. A type
                    // without one falls through to DefaultClient below, and that fallback is
                    // cached under the requested type's key.
                    var constructor = type.GetConstructor(new[] {typeof(string)});
                    if (constructor != null)
                    {
                        instance = (Client) constructor.Invoke(new object[] {name});
                    }
                }

                if (instance == null)
                {
                    Logger.GetInstance(typeof(Client)).Info("Initializing " +
                                                            typeof(DefaultLocalControl.DefaultClient).FullName +
                                                            "...", "DoGetInstance");
                    instance = new DefaultLocalControl.DefaultClient(name);
                }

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
            /// Hooks for subclasses. The public wrappers below call them, catch their exceptions
            /// and replace a null return with a default result.
            /// </summary>
            protected abstract ClientGetHostV1VersionResult OnGetHostV1Version();

            protected abstract ClientGetUserV1ListResult OnGetUserV1List();

            protected abstract ClientGetUserV1UserAccessTokenResult OnGetUserV1UserAccessToken(string userId);

            protected abstract bool OnIsReady();

            /// <summary>
            /// Returns the hook's result. On an exception or a null result it returns a new result
            /// with Status Unknown and empty Id and Version.
            /// </summary>
            public ClientGetHostV1VersionResult GetHostV1Version()
            {
                ClientGetHostV1VersionResult result = null;
                try
                {
                    result = OnGetHostV1Version();
                }
                catch (Exception exception)
                {
                    Logger.GetInstance(typeof(Client)).Error(exception.ToString(), "GetHostV1Version");
                }

                return result ?? new ClientGetHostV1VersionResult();
            }

            /// <summary>
            /// Uses the same guard as GetHostV1Version. The fallback has Status Unknown and an
            /// empty, non-null UserList.
            /// </summary>
            public ClientGetUserV1ListResult GetUserV1List()
            {
                ClientGetUserV1ListResult result = null;
                try
                {
                    result = OnGetUserV1List();
                }
                catch (Exception exception)
                {
                    Logger.GetInstance(typeof(Client)).Error(exception.ToString(), "GetUserV1List");
                }

                return result ?? new ClientGetUserV1ListResult();
            }

            /// <summary>
            /// A blank user id gets InvalidData before the hook runs, so OnGetUserV1UserAccessToken
            /// only ever receives a non-blank id.
            /// </summary>
            public ClientGetUserV1UserAccessTokenResult GetUserV1UserAccessToken(string userId)
            {
                if (string.IsNullOrWhiteSpace(userId))
                {
                    return new ClientGetUserV1UserAccessTokenResult
                    {
                        Status = ClientGenericStatus.InvalidData,
                    };
                }

                ClientGetUserV1UserAccessTokenResult result = null;
                try
                {
                    result = OnGetUserV1UserAccessToken(userId);
                }
                catch (Exception exception)
                {
                    Logger.GetInstance(typeof(Client)).Error(exception.ToString(), "GetUserV1UserAccessToken");
                }

                // The fallback has Status Unknown, an empty AccessToken and both time fields at 0.
                return result ?? new ClientGetUserV1UserAccessTokenResult();
            }

            /// <summary>
            /// Returns false both when the hook returns false and when it throws; only the log
            /// tells the two apart.
            /// </summary>
            public bool IsReady()
            {
                var result = false;
                try
                {
                    result = OnIsReady();
                }
                catch (Exception exception)
                {
                    Logger.GetInstance(typeof(Client)).Error(exception.ToString(), "IsReady");
                }

                return result;
            }
        }

        /// <summary>
        /// Strings start empty rather than null, so callers can read Id and Version from a fallback
        /// result without null checks.
        /// </summary>
        public class ClientGetHostV1VersionResult
        {
            public ClientGenericStatus Status { get; set; }

            public string Id { get; set; } = string.Empty;

            public string Version { get; set; } = string.Empty;
        }

        public class ClientGetUserV1ListResult
        {
            public ClientGenericStatus Status { get; set; }

            public List<string> UserList { get; set; } = new List<string>();
        }

        public class ClientGetUserV1UserAccessTokenResult
        {
            public int AccessTokenExpiryTimeInSec { get; set; }

            public int AccessTokenRemainingTimeInSec { get; set; }

            public string AccessToken { get; set; } = string.Empty;

            public ClientGenericStatus Status { get; set; }
        }

        /// <summary>
        /// Request read from an IPC channel as a JSON object with the keys verb, resource, header
        /// and body. The setters are internal, so code outside this assembly can only read it.
        /// </summary>
        public class MessageRequest
        {
            private const string KeyBody = "body";

            private const string KeyHeader = "header";

            private const string KeyResource = "resource";

            private const string KeyVerb = "verb";

            public enum MessageRequestVerb
            {
                Get,
                Head,
                Post,
                Put,
                Delete,
            }

            public string Body { get; internal set; } = string.Empty;

            public IpcChannel Channel { get; internal set; }

            public Dictionary<string, string> Header { get; internal set; } = new Dictionary<string, string>();

            public string Resource { get; internal set; } = string.Empty;

            public MessageRequestVerb Verb { get; internal set; }

            /// <summary>
            /// Always returns a request with Channel set. Blank output, or output the JSON factory
            /// cannot parse, gives the defaults: Get with empty resource, header and body, and an
            /// error log in the unparsable case. Each key that is present overrides its default, so
            /// {"verb":"post","resource":"/user"} gives Verb Post and Resource /user with empty
            /// header and body.
            /// </summary>
            public static MessageRequest Parse(IpcChannel channel)
            {
                var channelOutput = channel.Output;
                var messageRequest = new MessageRequest
                {
                    Channel = channel,
                };
                if (string.IsNullOrWhiteSpace(channelOutput))
                {
                    return messageRequest;
                }

                var jsonRequest = JsonFactory.GetInstance().GetJsonObject(channelOutput);
                if (jsonRequest == null)
                {
                    Logger.GetInstance(typeof(MessageRequest)).Error(
                        "Can not parse message request. message: " + channelOutput, "Parse");
                    return messageRequest;
                }

                if (jsonRequest.HasKey(KeyVerb))
                {
                    messageRequest.Verb = ParseVerb(jsonRequest.ParseString(KeyVerb));
                }

                if (jsonRequest.HasKey(KeyResource))
                {
                    messageRequest.Resource = jsonRequest.ParseString(KeyResource);
                }

                if (jsonRequest.HasKey(KeyHeader))
                {
                    messageRequest.Header = ParseHeader(jsonRequest.ParseJsonObject(KeyHeader));
                }

                if (jsonRequest.HasKey(KeyBody))
                {
                    messageRequest.Body = jsonRequest.ParseString(KeyBody);
                }

                return messageRequest;
            }

            /// <summary>
            /// Matches the text case-insensitively against the enum member names, so "DELETE" gives
            /// Delete. Blank text or an unknown name such as "PATCH" falls back to Get rather than
            /// failing.
            /// </summary>
            private static MessageRequestVerb ParseVerb(string verb)
            {
                if (string.IsNullOrWhiteSpace(verb))
                {
                    return MessageRequestVerb.Get;
                }

                foreach (var messageRequestVerb in (MessageRequestVerb[]) Enum.GetValues(typeof(MessageRequestVerb)))
                {
                    if (string.Equals(verb, messageRequestVerb.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        return messageRequestVerb;
                    }
                }

                return MessageRequestVerb.Get;
            }

            /// <summary>
            /// Copies each key of the header object, reading its value as a string. A null object
            /// gives an empty map rather than null.
            /// </summary>
            private static Dictionary<string, string> ParseHeader(JsonObject header)
            {
                var dataHeaderMap = new Dictionary<string, string>();
                if (header == null)
                {
                    return dataHeaderMap;
                }

                foreach (var key in header.AllKeys())
                {
                    dataHeaderMap.Add(key, header.ParseString(key));
                }

                return dataHeaderMap;
            }

            /// <summary>
            /// Rebuilds the JSON form with the same four keys that Parse reads. Blank header keys
            /// are dropped, and Verb is written by its enum name, such as "Post", which ParseVerb
            /// reads back.
            /// </summary>
            public override string ToString()
            {
                var headerJsonObject = JsonFactory.GetInstance().CreateJsonObject();
                foreach (var key in Header.Keys)
                {
                    if (!string.IsNullOrWhiteSpace(key))
                    {
                        headerJsonObject.Put(key, Header[key]);
                    }
                }

                return JsonFactory.GetInstance().CreateJsonObject().Put(KeyBody, Body).Put(KeyHeader, headerJsonObject)
                    .Put(KeyResource, Resource).Put(KeyVerb, Verb.ToString()).ToString();
            }
        }

        /// <summary>
        /// Server-side counterpart of Client, with the same per-type, per-name cache and
        /// DefaultProvider fallback. Subclasses implement the request handlers and lifecycle hooks
        /// and need a public constructor taking one string to be built by reflection.
        /// </summary>
        public abstract class Provider
        {
            private static readonly Dictionary<string, Provider> Instances = new Dictionary<string, Provider>();
            private static readonly object InstancesLock = new object();
            /// <summary>
            /// As with Client, the abstract starting type has no public constructor, so until
            /// Register&lt;T&gt; runs, GetInstance(name) yields a DefaultProvider.
            /// </summary>
            private static Type _defaultType = typeof(Provider);

            protected string Name { get; set; } = string.Empty;

            protected Provider(string name)
            {
                if (name != null)
                {
                    Name = name;
                }
            }

            public static void Register<T>() where T : Provider
            {
                _defaultType = typeof(T);

                Logger.GetInstance(typeof(Provider)).Info("Registered default " + typeof(Provider).Name +
                                                          " type to " + _defaultType, "Register");
            }

            /// <summary>
            /// Null or empty names give null. A whitespace-only name makes DoGetInstance throw, and
            /// the catch returns an uncached DefaultProvider.
            /// </summary>
            public static Provider GetInstance(string name)
            {
                if (string.IsNullOrEmpty(name))
                {
                    return null;
                }

                try
                {
                    return DoGetInstance(_defaultType, name);
                }
                catch (Exception exception)
                {
                    Logger.GetInstance(typeof(Provider)).Fatal("Instance initialization error: " + exception,
                        "GetInstance");
                    Logger.GetInstance(typeof(Provider)).Info(
                        "Initializing " + typeof(DefaultLocalControl.DefaultProvider).FullName + "...",
                        "GetInstance");
                    return new DefaultLocalControl.DefaultProvider(name);
                }
            }

            public static Provider GetInstance<T>(string name) where T : Provider
            {
                if (string.IsNullOrEmpty(name))
                {
                    return null;
                }

                try
                {
                    return DoGetInstance(typeof(T), name);
                }
                catch (Exception exception)
                {
                    Logger.GetInstance(typeof(Provider)).Fatal("Instance initialization error: " + exception,
                        "GetInstance");
                    Logger.GetInstance(typeof(Provider)).Info(
                        "Initializing " + typeof(DefaultLocalControl.DefaultProvider).FullName + "...",
                        "GetInstance");
                    return new DefaultLocalControl.DefaultProvider(name);
                }
            }

            /// <summary>
            /// Mirrors Client.DoGetInstance. The key is the full type name plus "_name_" plus the
            /// name, and lookup and insert run under InstancesLock with construction outside it.
            /// DefaultProvider is used when the type has no public one-string constructor.
            /// </summary>
            private static Provider DoGetInstance(Type type, string name)
            {
                if (type == null || string.IsNullOrWhiteSpace(name))
                {
                    throw new ArgumentException("Invalid arguments to get " + typeof(Provider).Name + " instance");
                }

                var key = type.FullName + "_name_" + name;
                Provider instance = null;
                lock (InstancesLock)
                {
                    if (Instances.ContainsKey(key))
                    {
                        instance = Instances[key];
                    }
                }

                if (instance == null)
                {
                    Logger.GetInstance(typeof(Provider)).Info("Initializing " + key + "...", "DoGetInstance");
                    var constructor = type.GetConstructor(new[] {typeof(string)});
                    if (constructor != null)
                    {
                        instance = (Provider) constructor.Invoke(new object[] {name});
                    }
                }

                if (instance == null)
                {
                    Logger.GetInstance(typeof(Provider)).Info("Initializing " +
                                                              typeof(DefaultLocalControl.DefaultProvider).FullName +
                                                              "...", "DoGetInstance");
                    instance = new DefaultLocalControl.DefaultProvider(name);
                }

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
            /// Handlers for each request route and outcome, a privilege check on file properties,
            /// and lifecycle hooks. Of these, only IsRunning, Start and Stop are reached through
            /// public wrappers in this class.
            /// </summary>
            protected abstract void OnBadRequest(MessageRequest messageRequest);

            protected abstract void OnForbidden(MessageRequest messageRequest);

            protected abstract void OnGetHostV1Version(MessageRequest messageRequest);

            protected abstract void OnGetUserV1List(MessageRequest messageRequest);

            protected abstract void OnGetUserV1UserAccessToken(MessageRequest messageRequest);

            protected abstract bool OnIsPrivilegeClient(FilePropertiesInfo filePropertiesInfo);

            protected abstract bool OnIsRunning();

            protected abstract void OnNotFound(MessageRequest messageRequest);

            protected abstract bool OnStart();

            protected abstract bool OnStop();

            /// <summary>
            /// IsRunning, Start and Stop each return the hook's result, or false after logging when
            /// the hook throws, so false can mean either a refusal or an exception.
            /// </summary>
            public bool IsRunning()
            {
                bool result = false;
                try
                {
                    result = OnIsRunning();
                }
                catch (Exception exception)
                {
                    Logger.GetInstance(typeof(Provider)).Error(exception.ToString(), "IsRunning");
                }

                return result;
            }

            public bool Start()
            {
                bool result = false;
                try
                {
                    result = OnStart();
                }
                catch (Exception exception)
                {
                    Logger.GetInstance(typeof(Provider)).Error(exception.ToString(), "Start");
                }

                return result;
            }

            public bool Stop()
            {
                bool result = false;
                try
                {
                    result = OnStop();
                }
                catch (Exception exception)
                {
                    Logger.GetInstance(typeof(Provider)).Error(exception.ToString(), "Stop");
                }

                return result;
            }
        }
    }
}
