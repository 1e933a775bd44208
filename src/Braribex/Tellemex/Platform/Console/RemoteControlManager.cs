/*
 * Creates one remote control server manager per concrete type, caches it for reuse, and runs its
 * start and stop steps under a lock, reporting outcomes as status results. GetInstance builds or
 * reuses an instance of the type chosen by Register, and falls back to DefaultRemoteControlManager
 * when that type cannot be built. Start and Stop share a single static lock, keep IsRunning in
 * step, and hand the real work to the subclass hooks OnStart and OnStop. OperationResult carries a
 * status and an optional exception, and converts implicitly from a status, so methods can simply
 * return an enum value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Console
{
    internal abstract class RemoteControlManager
    {
        /// <summary>
        /// Keyed by the type's full name plus "_"; nothing here removes entries, so a type keeps
        /// its instance for the life of the process.
        /// </summary>
        private static readonly Dictionary<string, RemoteControlManager> Instances =
            new Dictionary<string, RemoteControlManager>();

        /// <summary>
        /// Read without a lock; changing it affects only later GetInstance calls, and instances
        /// already cached for other types stay in Instances.
        /// </summary>
        private static Type _defaultType = typeof(DefaultRemoteControlManager);
        private static readonly object InstanceLock = new object();
        /// <summary>
        /// Static, so a Start or Stop on any instance waits for one in progress on any other
        /// instance.
        /// </summary>
        private static readonly object StartStopLock = new object();

        private RemoteControlConfig _remoteControlConfig;
        public Func<OperationResult, MessageResponse> OnExceptionWhenMessageReceived;
        public Func<MessageRequest, MessageResponse> OnMessageReceived;
        public Func<OperationResult> OnUnhandledException;

        public enum RemoteControlStatus
        {
            Unknown,
            Success,
            Cancel,
            InternalError,
            ServerAlreadyStartedError,
            ServerAlreadyStoppedError,
            PortNotAvailableError,
            MessageHandlingError,
            UnhandledExceptionError,
        }

        public enum MessageRequestVerb
        {
            Get,
            Head,
            Post,
            Put,
            Delete,
        }

        public enum ResponseType
        {
            Json,
            File,
        }

        /// <summary>
        /// Changed here only by Start and Stop while StartStopLock is held.
        /// </summary>
        public bool IsRunning { get; internal set; }

        public static void Register<T>() where T : RemoteControlManager
        {
            _defaultType = typeof(T);

            Logger.GetInstance(typeof(RemoteControlManager)).Info(
                "Registered default remote control manager type to " + _defaultType, "Register");
        }

        /// <summary>
        /// If DoGetInstance throws, for example because the registered constructor throws, each
        /// call returns a fresh default manager that is never cached.
        /// </summary>
        public static RemoteControlManager GetInstance()
        {
            try
            {
                return DoGetInstance(_defaultType);
            }
            catch (Exception exception)
            {
                Logger.GetInstance(typeof(RemoteControlManager))
                    .Fatal("Instance initialization error: " + exception, "GetInstance");
                Logger.GetInstance(typeof(RemoteControlManager)).Info(
                    "Initializing " + typeof(RemoteControlManager).FullName + "...", "GetInstance");
                return new DefaultRemoteControlManager();
            }
        }

        public OperationResult Start(RemoteControlConfig remoteControlConfig)
        {
            lock (StartStopLock)
            {
                // Checked inside the lock, so two concurrent Start calls cannot both reach
                // OnStart.
                if (IsRunning)
                {
                    return RemoteControlStatus.ServerAlreadyStartedError;
                }

                try
                {
                    // Stored before OnStart, so GetCurrentConfig returns this config even when the
                    // start fails or throws.
                    _remoteControlConfig = remoteControlConfig;
                    var result = OnStart(remoteControlConfig);
                    // Any status other than Success, including Cancel, leaves IsRunning false, so
                    // Start can be retried.
                    IsRunning = result.Success;
                    return result;
                }
                catch (Exception exception)
                {
                    // An exception from OnStart becomes InternalError, and IsRunning stays false
                    // because it was false when this Start began.
                    return new OperationResult(RemoteControlStatus.InternalError, exception);
                }
            }
        }

        public OperationResult Stop()
        {
            lock (StartStopLock)
            {
                if (!IsRunning)
                {
                    return RemoteControlStatus.ServerAlreadyStoppedError;
                }

                // Cleared before OnStop runs, so even if OnStop fails or throws, the manager
                // counts as stopped and a later Start can proceed.
                IsRunning = false;
                return OnStop();
            }
        }

        public RemoteControlConfig GetCurrentConfig()
        {
            return _remoteControlConfig;
        }

        private static RemoteControlManager DoGetInstance(Type type)
        {
            if (type == null)
            {
                throw new ArgumentException("Invalid arguments to get remote control manager instance");
            }

            // For a type named Foo.Bar the key is "Foo.Bar_".
            var key = type.FullName + "_";
            RemoteControlManager instance = null;
            lock (InstanceLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }

            // Construction runs outside the lock, so two threads may each build an instance; the
            // second locked block keeps whichever was added first and returns it to both.
            if (instance == null)
            {
                Logger.GetInstance(typeof(RemoteControlManager)).Info("Initializing " + key + "...", "DoGetInstance");
                // A type with no public parameterless constructor, such as one whose constructors
                // are all protected, gets null here and falls through to the default manager
                // below.
                var constructor = type.GetConstructor(new Type[0]);
                if (constructor != null)
                {
                    instance = (RemoteControlManager) constructor.Invoke(new object[0]);
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(RemoteControlManager)).Info(
                    "Initializing " + typeof(DefaultRemoteControlManager).FullName + "...", "DoGetInstance");
                // This fallback is cached under the requested type's key, so later calls for that
                // type keep returning the same default instance.
                instance = new DefaultRemoteControlManager();
            }

            lock (InstanceLock)
            {
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }
                else
                {
                    instance = Instances[key];
                }
            }

            return instance;
        }

        protected abstract OperationResult OnStart(RemoteControlConfig remoteControlConfig);

        protected abstract OperationResult OnStop();

        public class MessageRequest
        {
            public string Body { get; set; }

            /// <summary>
            /// Held as an enumerator rather than an enumerable, so the headers can be walked only
            /// once unless the enumerator is reset.
            /// </summary>
            public IEnumerator<KeyValuePair<string, IEnumerable<string>>> Headers { get; set; }

            public Dictionary<string, object> Query { get; set; }

            public string Resource { get; set; }

            public MessageRequestVerb Verb { get; set; }
        }

        public class MessageResponse
        {
            public string Body { get; set; }

            public HttpStatusCode StatusCode { get; set; }

            public ResponseType ResponseType { get; set; }
        }

        public class RemoteControlConfig
        {
            public X509Certificate Certificate { get; set; }

            public int Port { get; set; }
        }

        public class OperationResult
        {
            public RemoteControlStatus Status { get; set; }

            public Exception Exception { get; set; }

            /// <summary>
            /// Lets a method return an enum value such as ServerAlreadyStartedError directly; the
            /// result has a null Exception.
            /// </summary>
            public static implicit operator OperationResult(RemoteControlStatus status)
            {
                return new OperationResult(status);
            }

            /// <summary>
            /// Returns the enum's ordinal, for example 6 for PortNotAvailableError; a null result
            /// throws NullReferenceException.
            /// </summary>
            public static explicit operator int(OperationResult status)
            {
                return (int) status.Status;
            }

            public OperationResult(RemoteControlStatus status)
            {
                Status = status;
            }

            public OperationResult(RemoteControlStatus status, Exception exception)
            {
                Status = status;
                Exception = exception;
            }

            public OperationResult(OperationResult operationResult)
            {
                Status = operationResult.Status;
                Exception = operationResult.Exception;
            }

            /// <summary>
            /// With no status given, the result means success; the generic constructors that do not
            /// chain to a base constructor start from this value before setting their own.
            /// </summary>
            public OperationResult()
            {
                Status = RemoteControlStatus.Success;
            }

            /// <summary>
            /// Only Success counts; Cancel and all error statuses are false, and Start uses this to
            /// set IsRunning.
            /// </summary>
            public bool Success => Status == RemoteControlStatus.Success;

            public bool Cancel => Status == RemoteControlStatus.Cancel;
        }

        public class OperationResult<T> : OperationResult
        {
            public T RetValue { get; set; }

            public OperationResult(RemoteControlStatus status) : base(status)
            {
            }

            public OperationResult(T retValue)
            {
                RetValue = retValue;
                Status = RemoteControlStatus.Success;
            }

            public OperationResult(RemoteControlStatus status, Exception exception) : base(status)
            {
                Status = status;
                Exception = exception;
            }

            /// <summary>
            /// Copies the status and exception of a non-generic result but leaves RetValue at its
            /// default, for example when passing along a failure.
            /// </summary>
            public OperationResult(OperationResult baseObject)
            {
                Status = baseObject.Status;
                Exception = baseObject.Exception;
            }

            /// <summary>
            /// Declared again because the base conversion yields the non-generic type, which cannot
            /// be returned where an OperationResult&lt;T&gt; is expected.
            /// </summary>
            public static implicit operator OperationResult<T>(RemoteControlStatus status)
            {
                return new OperationResult<T>(status);
            }
        }
    }
}
