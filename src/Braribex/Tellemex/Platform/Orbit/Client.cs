/*
 * Wraps a native platform library behind blocking C# calls. Each query passes a delegate held in a
 * static field to a native export. It then waits on a monitor until that delegate stores the reply
 * and pulses, or until a timeout ends the wait. Nested static classes group the queries, and each
 * one goes through the internal Windows class. That class loads the 32- or 64-bit library in its
 * static constructor and picks the matching entry point by pointer size. Replies land in per-query
 * static StringBuilders or fields that act as lock, monitor and result slot at once, and license
 * replies are also checked against an RSA signature before they are turned into a LicenseInfo
 * status.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Runtime;

namespace Braribex.Tellemex.Platform.Orbit
{
    internal static class Client
    {
        /// <summary>
        /// Forwards the host id only when running on Windows; elsewhere it logs an error and
        /// returns without any native call.
        /// </summary>
        public static void SetHostId(string hostId)
        {
            if (!Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                Logger.GetInstance(typeof(Client)).Error("Called on non-supported platform");
                return;
            }

            // A null or blank id reaches the native side as a null pointer with zero length, as
            // handled in ClientTransactHelperSetHostIdInPlatform.
            Windows.ClientTransactHelperSetHostIdInPlatform(hostId);
        }

        public static class AppInstall
        {
            /// <summary>
            /// Serves as the lock, the wait/pulse monitor and the result slot for Check; it keeps
            /// the text of the latest reply until the next reply replaces it.
            /// </summary>
            private static readonly StringBuilder CheckAppInstalledBuilder = new StringBuilder();

            /// <summary>
            /// Held in a static readonly field so the delegate stays reachable for the life of the
            /// process; native code keeps only a function pointer to it, and a collected delegate
            /// would leave that pointer dangling.
            /// </summary>
            private static readonly Windows.OnGetStatus2 CheckAppInstalledHandler = AppInstallCheckHandler;

            /// <summary>
            /// Runs when the native library replies; the status code is not kept, only the message,
            /// which replaces the builder's content before the waiting thread is woken.
            /// </summary>
            private static void AppInstallCheckHandler(int result, string message)
            {
                lock (CheckAppInstalledBuilder)
                {
                    CheckAppInstalledBuilder.Clear().Append(message);

                    // Pulse is called while the lock is held; it wakes the thread blocked in
                    // Check's Monitor.Wait.
                    Monitor.Pulse(CheckAppInstalledBuilder);
                }
            }

            public static string Check(string appId)
            {
                // The request is started before taking the lock, and the reply comes back through
                // AppInstallCheckHandler.
                Windows.AppInstallCheckInPlatform(CheckAppInstalledHandler, appId);

                string checkResult;
                lock (CheckAppInstalledBuilder)
                {
                    // Wait releases the lock while blocked and takes it back before returning;
                    // after 15000 ms without a pulse it returns anyway, and the builder is read
                    // with whatever it holds then.
                    Monitor.Wait(CheckAppInstalledBuilder, 15000);

                    checkResult = CheckAppInstalledBuilder.ToString();
                }

                return checkResult;
            }
        }

        public static class AppKey
        {
            /// <summary>
            /// Lock, monitor and result slot for Get; the reply stored here is raw JSON text.
            /// </summary>
            private static readonly StringBuilder Builder = new StringBuilder();

            /// <summary>
            /// Kept in a static field for the same reason as the other handlers: the delegate must
            /// stay alive while native code holds its pointer.
            /// </summary>
            private static readonly Windows.AppKeyOnGetKey GetAppKeyHandler = AppKeyGetAppKeyHandler;

            private static void AppKeyGetAppKeyHandler(string appKey)
            {
                lock (Builder)
                {
                    Builder.Clear().Append(appKey);

                    Monitor.Pulse(Builder);
                }
            }

            /// <summary>
            /// Requests the app key, waits up to 15 seconds for the JSON reply, and returns its
            /// publicKey field.
            /// </summary>
            public static string Get(string appId)
            {
                Windows.AppKeyGetInPlatform(GetAppKeyHandler, appId);

                string result;
                lock (Builder)
                {
                    Monitor.Wait(Builder, 15000);

                    result = Builder.ToString();
                }

                // If no JSON object is produced, the null-conditional leaves key null; a reply
                // without publicKey gives the empty-string default.
                var jsonObject = JsonFactory.GetInstance().GetJsonObject(result);
                var key = jsonObject?.ParseString("publicKey", string.Empty);
                // Null, empty and blank keys are logged with the raw reply but still returned as
                // they are, so the caller has to check the value; License.Get does.
                if (string.IsNullOrWhiteSpace(key))
                {
                    Logger.GetInstance(typeof(AppKey)).Error("Can not find key for application \"" + appId + "\" from result: " + result);
                }

                return key;
            }
        }

        public static class Dlc
        {
            /// <summary>
            /// Lock, monitor and result slot for the JSON reply read by Dlc.Get.
            /// </summary>
            private static readonly StringBuilder GetDlcBuilder = new StringBuilder();

            private static readonly Windows.OnGetStatus2 GetDlcHandler = DlcGetHandler;

            private static void DlcGetHandler(int result, string message)
            {
                lock (GetDlcBuilder)
                {
                    GetDlcBuilder.Clear().Append(message);

                    Monitor.Pulse(GetDlcBuilder);
                }
            }

            /// <summary>
            /// Returns the appIds of available DLC entries. For
            /// {"dlcs":[{"appId":"a","isAvailable":true},{"appId":"b","isAvailable":false},{"isAvailable":true}]}
            /// the result is ["a"]: b is not available and the third entry has no appId.
            /// </summary>
            public static List<string> Get(string appId)
            {
                Windows.DlcGetInPlatform(GetDlcHandler, appId);

                string result;
                lock (GetDlcBuilder)
                {
                    Monitor.Wait(GetDlcBuilder, 15000);

                    result = GetDlcBuilder.ToString();
                }

                // A blank reply, an unparsable one and one without a dlcs array each give an empty
                // list, never null.
                if (string.IsNullOrWhiteSpace(result))
                {
                    return new List<string>();
                }

                var resultJsonObject = JsonFactory.GetInstance().GetJsonObject(result);
                if (resultJsonObject == null)
                {
                    return new List<string>();
                }

                var dlcs = resultJsonObject.ParseJsonArray("dlcs");
                if (dlcs == null)
                {
                    return new List<string>();
                }

                var result2 = new List<string>();
                var size = dlcs.Size();
                for (var i = 0; i < size; i++)
                {
                    // Elements that come back null from ParseJsonObject are skipped.
                    var item = dlcs.ParseJsonObject(i);
                    if (item == null)
                    {
                        continue;
                    }

                    if (item.ParseBool("isAvailable"))
                    {
                        var appId2 = item.ParseString("appId");
                        if (!string.IsNullOrWhiteSpace(appId2))
                        {
                            result2.Add(appId2);
                        }
                    }
                }

                return result2;
            }
        }

        public static class Event
        {
            /// <summary>
            /// Passes the data string to the native event export and returns its integer result
            /// unchanged; no callback or wait is involved.
            /// </summary>
            public static int Send(string data)
            {
                return Windows.EventSendInPlatform(data);
            }
        }

        public static class License
        {
            /// <summary>
            /// StatusCode 0 means a verified reply, with StatusMessage holding the expiration time.
            /// -1 is a blank appId, -2 no public key from AppKey.Get, -3 a request that was not
            /// started, and -4 no reply within 20 seconds. Any other value is the error code passed
            /// to OnFailure, such as 90001, 90003 or a code read from the reply.
            /// </summary>
            public static LicenseInfo Get(string appId)
            {
                // AppId is filled in first so every early return still reports which app was asked
                // about.
                var licenseInfo = new LicenseInfo { AppId = appId };
                if (string.IsNullOrWhiteSpace(appId))
                {
                    Logger.GetInstance(typeof(Client)).Error("Can not check license with invalid appId: " + appId);
                    licenseInfo.StatusCode = -1;
                    return licenseInfo;
                }

                // The public key is used twice: it is sent with the request, and VerifyMessage
                // later uses it to check the reply's signature.
                var appKey = AppKey.Get(appId);
                if (string.IsNullOrWhiteSpace(appKey))
                {
                    Logger.GetInstance(typeof(Client)).Error("Failed to request appKey with appId: " + appId);
                    licenseInfo.StatusCode = -2;
                    return licenseInfo;
                }

                // Locals shared with the callback lambdas; objLock guards them and is also the
                // monitor the lambdas pulse.
                int retStatus = 0;
                string retMsg = "0";
                object objLock = new object();
                // Cancelled once the wait ends, so a reply that arrives after the timeout leaves
                // retStatus and retMsg untouched.
                var cts = new System.Threading.CancellationTokenSource();

                var callback = new LicenseCallback
                {
                    OnSuccess = (issueTime, expirationTime) =>
                    {
                        lock (objLock)
                        {
                            if (cts.Token.IsCancellationRequested)
                            {
                                return;
                            }
                            retStatus = 0;
                            // Only the expiration time is reported, as its decimal text; an
                            // expirationTime of 12345 becomes "12345" and the issue time is
                            // dropped.
                            retMsg = expirationTime.ToString();
                            Monitor.Pulse(objLock);
                        }
                    },
                    OnFailure = (errorCode, errorMessage) =>
                    {
                        lock (objLock)
                        {
                            if (cts.Token.IsCancellationRequested)
                            {
                                return;
                            }
                            retStatus = errorCode;
                            retMsg = errorMessage;
                            Monitor.Pulse(objLock);
                        }
                    },
                };
                // Calls the private overload below, which queues the callback and starts the
                // native request without waiting.
                if (!Get(appId, appKey, callback))
                {
                    Logger.GetInstance(typeof(Client)).Error("Failed to request license with appId: " + appId);
                    licenseInfo.StatusCode = -3;
                    return licenseInfo;
                }

                // retStatus is set to -4 just before waiting, so it remains only if no callback
                // pulses during the 20000 ms wait; a callback that runs during the wait replaces
                // it with 0 or its error code.
                lock (objLock)
                {
                    retStatus = -4;
                    Monitor.Wait(objLock, 20000);
                    // Cancelling while still holding the lock means any callback that takes the
                    // lock afterwards sees the cancellation and returns without writing.
                    cts.Cancel();
                }

                licenseInfo.StatusCode = retStatus;
                licenseInfo.StatusMessage = retMsg;
                return licenseInfo;
            }

            /// <summary>
            /// Returns false only when an argument is null; otherwise it hands a wrapped callback
            /// to Windows.LicenseGetInPlatform and returns true at once.
            /// </summary>
            private static bool Get(string appId, string appKey, LicenseCallback callback)
            {
                if (appId == null || appKey == null || callback == null)
                {
                    Logger.GetInstance(typeof(Client)).Error("appKey == null || appId == null || callback == null");
                    return false;
                }

                Windows.LicenseGetInPlatform(new MyGetLicenseCallback(callback), appId, appKey);
                return true;
            }

            /// <summary>
            /// Adapts the delegate pair in LicenseCallback to the abstract callback type that
            /// Windows.LicenseGetLicenseCallbacks holds.
            /// </summary>
            private class MyGetLicenseCallback : Windows.LicenseGetLicenseCallbackInPlatform
            {
                private readonly LicenseCallback _callback;

                public MyGetLicenseCallback(LicenseCallback callback)
                {
                    _callback = callback;
                }

                public override void OnSuccess(long issueTime, long expirationTime)
                {
                    // Only a null _callback is skipped by the null-conditional; the delegate field
                    // itself is invoked as it is.
                    _callback?.OnSuccess(issueTime, expirationTime);
                }

                public override void OnFailure(int errorCode, string errorMessage)
                {
                    _callback?.OnFailure(errorCode, errorMessage);
                }
            }

            /// <summary>
            /// Plain holder for the two lambdas that License.Get builds.
            /// </summary>
            private class LicenseCallback
            {
                public Action<long, long> OnSuccess;

                public Action<int, string> OnFailure;
            }
        }

        /// <summary>
        /// Outcome of License.Get; AppId starts as "UNKNOWN" and StatusMessage as empty until Get
        /// fills them.
        /// </summary>
        public class LicenseInfo
        {
            /// <summary>
            /// 0 after a verified reply; License.Get lists the other values.
            /// </summary>
            public int StatusCode { get; set; }

            public string AppId { get; set; } = "UNKNOWN";

            public string StatusMessage { get; set; } = string.Empty;
        }

        public static class Partner
        {
            /// <summary>
            /// Lock, monitor and result slot for GetUserToken.
            /// </summary>
            private static readonly StringBuilder GetUserTokenBuilder = new StringBuilder();

            /// <summary>
            /// A separate lock for the readiness query, so a token reply and a readiness reply
            /// never wake each other's waiter.
            /// </summary>
            private static readonly object GetUserTokenIsReadyLock = new object();

            private static readonly Windows.OnGetStatus2 GetUserTokenHandler = PartnerGetUserTokenHandler;

            private static readonly Windows.OnGetStatus GetUserTokenIsReadyHandler = PartnerGetUserTokenIsReadyHandler;

            /// <summary>
            /// Result slot for IsGetUserTokenReady; starts false and keeps its last value between
            /// calls.
            /// </summary>
            private static bool PartnerGetUserTokenIsReady = false;

            private static void PartnerGetUserTokenHandler(int result, string message)
            {
                lock (GetUserTokenBuilder)
                {
                    GetUserTokenBuilder.Clear().Append(message);

                    Monitor.Pulse(GetUserTokenBuilder);
                }
            }

            private static void PartnerGetUserTokenIsReadyHandler(int result)
            {
                lock (GetUserTokenIsReadyLock)
                {
                    // Native status 0 stores true; any other value stores false.
                    PartnerGetUserTokenIsReady = result == 0;

                    Monitor.Pulse(GetUserTokenIsReadyLock);
                }
            }

            /// <summary>
            /// Returns the raw reply message as the token without parsing it; the native status
            /// code is not kept.
            /// </summary>
            public static string GetUserToken(string appId)
            {
                Windows.PartnerGetUserTokenInPlatform(GetUserTokenHandler, appId);

                string getUserTokenResult;
                lock (GetUserTokenBuilder)
                {
                    Monitor.Wait(GetUserTokenBuilder, 15000);

                    getUserTokenResult = GetUserTokenBuilder.ToString();
                }

                return getUserTokenResult;
            }

            public static bool IsGetUserTokenReady()
            {
                Windows.PartnerIsGetUserTokenReadyInPlatform(GetUserTokenIsReadyHandler);

                lock (GetUserTokenIsReadyLock)
                {
                    Monitor.Wait(GetUserTokenIsReadyLock, 15000);
                }

                // Read after the lock is released; if no reply came within 15 seconds this is the
                // value left by an earlier reply, or false if there was none.
                return PartnerGetUserTokenIsReady;
            }
        }

        public static class Runtime
        {
            /// <summary>
            /// The native callback's integer is marshalled straight into this enum through
            /// RuntimeOnGetMode, so the numeric values here must match the native ones.
            /// </summary>
            public enum Mode
            {
                Unknown = -1,

                LegacyTellemexDesktop = 0,

                TellemexDesktop = 1,

                TellemexArcade = 2,
            }

            private static readonly object RuntimeModeLock = new object();

            /// <summary>
            /// Starts as Unknown and keeps the last reported mode between calls.
            /// </summary>
            private static Mode RuntimeMode = Mode.Unknown;

            private static readonly Windows.RuntimeOnGetMode GetRuntimeModeHandler = RuntimeGetRuntimeModeHandler;

            /// <summary>
            /// The result code is ignored; only the reported mode is stored before waking GetMode.
            /// </summary>
            private static void RuntimeGetRuntimeModeHandler(int result, Mode mode)
            {
                lock (RuntimeModeLock)
                {
                    RuntimeMode = mode;
                    Monitor.Pulse(RuntimeModeLock);
                }
            }

            public static Mode GetMode()
            {
                Windows.RuntimeGetModeInPlatform(GetRuntimeModeHandler);

                lock (RuntimeModeLock)
                {
                    Monitor.Wait(RuntimeModeLock, 15000);
                }

                // After a timeout this is the previously reported mode, or Unknown if none has
                // arrived yet.
                return RuntimeMode;
            }
        }

        public static class User
        {
            /// <summary>
            /// One builder per query, so avatar, name and public id replies never share a slot or
            /// monitor.
            /// </summary>
            private static readonly StringBuilder GetAvatarUrlBuilder = new StringBuilder();

            private static readonly StringBuilder GetNameBuilder = new StringBuilder();

            private static readonly StringBuilder GetPublicIdBuilder = new StringBuilder();

            private static readonly Windows.OnGetStatus2 GetAvatarUrlHandler = UserGetAvatarUrlHandler;

            private static readonly Windows.OnGetStatus2 GetNameHandler = UserGetNameHandler;

            private static readonly Windows.OnGetStatus2 GetPublicIdHandler = UserGetPublicIdHandler;

            private static void UserGetAvatarUrlHandler(int status, string message)
            {
                lock (GetAvatarUrlBuilder)
                {
                    GetAvatarUrlBuilder.Clear().Append(message);

                    Monitor.Pulse(GetAvatarUrlBuilder);
                }
            }

            private static void UserGetNameHandler(int status, string message)
            {
                lock (GetNameBuilder)
                {
                    var messageUtf8 = message;
                    try
                    {
                        // Converts the marshalled text back into Windows-1252 bytes and decodes
                        // those bytes as UTF-8. For example, "Ã©" becomes bytes C3 A9, which UTF-8
                        // reads as "é". If the encoding is unavailable or the conversion throws,
                        // the error is logged and the message is stored unconverted.
                        var byteArray = Encoding.GetEncoding(1252).GetBytes(message);
                        messageUtf8 = Encoding.UTF8.GetString(byteArray);
                    }
                    catch (Exception e)
                    {
                        Logger.GetInstance(typeof(User)).Error(e.ToString());
                    }

                    GetNameBuilder.Clear().Append(messageUtf8);

                    Monitor.Pulse(GetNameBuilder);
                }
            }

            private static void UserGetPublicIdHandler(int status, string message)
            {
                lock (GetPublicIdBuilder)
                {
                    GetPublicIdBuilder.Clear().Append(message);

                    Monitor.Pulse(GetPublicIdBuilder);
                }
            }

            /// <summary>
            /// Returns the raw reply message, or the earlier content of the builder after a
            /// 15-second timeout.
            /// </summary>
            public static string GetAvatarUrl()
            {
                Windows.UserGetAvatarUrlInPlatform(GetAvatarUrlHandler);

                string result;
                lock (GetAvatarUrlBuilder)
                {
                    Monitor.Wait(GetAvatarUrlBuilder, 15000);

                    result = GetAvatarUrlBuilder.ToString();
                }

                return result;
            }

            /// <summary>
            /// Returns the name after the UTF-8 reinterpretation done in UserGetNameHandler.
            /// </summary>
            public static string GetName()
            {
                Windows.UserGetNameInPlatform(GetNameHandler);

                string result;
                lock (GetNameBuilder)
                {
                    Monitor.Wait(GetNameBuilder, 15000);

                    result = GetNameBuilder.ToString();
                }

                return result;
            }

            /// <summary>
            /// Returns the raw reply message, with the same 15-second timeout as the other user
            /// queries.
            /// </summary>
            public static string GetPublicId()
            {
                Windows.UserGetPublicIdInPlatform(GetPublicIdHandler);

                string result;
                lock (GetPublicIdBuilder)
                {
                    Monitor.Wait(GetPublicIdBuilder, 15000);

                    result = GetPublicIdBuilder.ToString();
                }

                return result;
            }
        }

        public static class WrapKey
        {
            /// <summary>
            /// Lock, monitor and result slot for the JSON reply read by the blocking Get.
            /// </summary>
            private static readonly StringBuilder Builder = new StringBuilder();

            private static readonly Windows.WrapKeyOnGetKey GetWrapKeyHandler = WrapKeyGetWrapKeyHandler;

            private static void WrapKeyGetWrapKeyHandler(string wrapKey)
            {
                lock (Builder)
                {
                    Builder.Clear().Append(wrapKey);

                    Monitor.Pulse(Builder);
                }
            }

            /// <summary>
            /// Converts both byte ids to text and calls the string overload.
            /// </summary>
            public static string Get(byte[] contentIdBytes, byte[] bindingIdBytes, bool forceUpdate, bool waitForResult)
            {
                // bindingId stays uppercase hex without separators; bytes 0A 1B become "0A1B".
                var bindingId = BitConverter.ToString(bindingIdBytes).Replace("-", "");
                var contentIdWithoutDash = BitConverter.ToString(contentIdBytes).Replace("-", "");

                // Guid.Parse reads the 32 hex digits in their text order, without the byte
                // swapping new Guid(byte[]) would apply, and ToString gives the lowercase dashed
                // form: 00112233445566778899AABBCCDDEEFF becomes
                // 00112233-4455-6677-8899-aabbccddeeff. A content id that is not 16 bytes gives
                // the wrong digit count and Guid.Parse throws.
                return Get(
                    Guid.Parse(contentIdWithoutDash).ToString(),
                    bindingId,
                    forceUpdate,
                    waitForResult);
            }

            /// <summary>
            /// Runs the blocking request on a Task. With waitForResult false it returns an empty
            /// string at once while the request goes on in the background, and the task's result is
            /// never read. With true it blocks until the task ends and returns its key.
            /// </summary>
            public static string Get(string contentId, string bindingId, bool forceUpdate, bool waitForResult)
            {
                var task = new Task<string>(() => Get(contentId, bindingId, forceUpdate));
                task.Start();

                if (!waitForResult)
                {
                    return string.Empty;
                }

                // Task.Wait rethrows any exception from the request wrapped in an
                // AggregateException.
                task.Wait();
                return task.Result;
            }

            /// <summary>
            /// Blocks up to 15 seconds for the reply and returns its wrappedKey field.
            /// </summary>
            public static string Get(string contentId, string bindingId, bool forceUpdate)
            {
                Windows.WrapKeyGetKeyInPlatform(GetWrapKeyHandler, contentId, bindingId, forceUpdate);

                string result;
                lock (Builder)
                {
                    Monitor.Wait(Builder, 15000);

                    result = Builder.ToString();
                }

                // As in AppKey.Get, a missing JSON object leaves the result null and a missing
                // field gives the empty-string default; both are logged and returned.
                var jsonObject = JsonFactory.GetInstance().GetJsonObject(result);
                var wrapKey = jsonObject?.ParseString("wrappedKey", string.Empty);
                if (string.IsNullOrWhiteSpace(wrapKey))
                {
                    Logger.GetInstance(typeof(WrapKey)).Error("Can not find key for content \"" + contentId + "\" from result: " + result);
                }

                return wrapKey;
            }
        }

        /// <summary>
        /// Every native call goes through here; the static constructor runs before any member is
        /// used, so the library is loaded before the first export is resolved.
        /// </summary>
        internal static class Windows
        {
            static Windows()
            {
                // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, which selects the
                // x64 or x86 library path passed to LoadNativeLib.
                Braribex.Vita.Core.Runtime.Platform.LoadNativeLib(IntPtr.Size == 8 ? "x64/tellemex_platform_api64.dll" : "x86/tellemex_platform_api.dll");
            }

            /// <summary>
            /// Each InPlatform wrapper uses this pattern: check IntPtr.Size and call the import
            /// bound to the 64-bit or 32-bit library name. Both imports name the same entry point,
            /// so only the library matching the process is ever called.
            /// </summary>
            internal static void AppInstallCheckInPlatform(OnGetStatus2 callback, string appId)
            {
                if (IntPtr.Size == 8)
                {
                    AppInstallCheckAppInstalled64(callback, appId);
                }
                else
                {
                    AppInstallCheckAppInstalled32(callback, appId);
                }
            }

            /// <summary>
            /// CharSet.Ansi marshals string arguments as narrow null-terminated text, and Cdecl
            /// must match the native export's calling convention.
            /// </summary>
            [DllImport("tellemex_platform_api", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tellemex_platform_orbit_appinstall_check_app_installed")]
            private static extern void AppInstallCheckAppInstalled32(OnGetStatus2 callback, string appId);

            [DllImport("tellemex_platform_api64", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tellemex_platform_orbit_appinstall_check_app_installed")]
            private static extern void AppInstallCheckAppInstalled64(OnGetStatus2 callback, string appId);

            internal static void AppKeyGetInPlatform(AppKeyOnGetKey callback, string appId)
            {
                if (IntPtr.Size == 8)
                {
                    AppKeyGetKey64(callback, appId);
                }
                else
                {
                    AppKeyGetKey32(callback, appId);
                }
            }

            [DllImport("tellemex_platform_api", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tellemex_platform_orbit_appkey_get_key")]
            private static extern void AppKeyGetKey32(AppKeyOnGetKey callback, string appId);

            [DllImport("tellemex_platform_api64", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tellemex_platform_orbit_appkey_get_key")]
            private static extern void AppKeyGetKey64(AppKeyOnGetKey callback, string appId);

            internal static void ClientTransactHelperSetHostIdInPlatform(string hostId)
            {
                // A null, empty or blank id is sent as a null pointer with size 0 instead of as
                // bytes.
                if (string.IsNullOrWhiteSpace(hostId))
                {
                    ClientTransactHelperSetHostId(IntPtr.Zero, 0);
                    return;
                }

                // The length passed is the UTF-8 byte count, not the character count: "hé" sends 3
                // bytes. No terminating zero is added, so the size argument marks the end.
                var bytes = Encoding.UTF8.GetBytes(hostId);
                // Pinning stops the garbage collector from moving the array while native code
                // reads it through the raw address; the handle is freed right after the call
                // returns.
                var bytesHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                ClientTransactHelperSetHostId(bytesHandle.AddrOfPinnedObject(), bytes.Length);
                bytesHandle.Free();
            }

            private static void ClientTransactHelperSetHostId(IntPtr hostIdPtr, int size)
            {
                if (IntPtr.Size == 8)
                {
                    ClientTransactHelperSetHostId64(hostIdPtr, size);
                }
                else
                {
                    ClientTransactHelperSetHostId32(hostIdPtr, size);
                }
            }

            [DllImport("tellemex_platform_api", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tellemex_platform_orbit_client_transact_helper_set_host_id")]
            private static extern void ClientTransactHelperSetHostId32([In] IntPtr hostIdPtr, [In] int size);

            [DllImport("tellemex_platform_api64", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tellemex_platform_orbit_client_transact_helper_set_host_id")]
            private static extern void ClientTransactHelperSetHostId64([In] IntPtr hostIdPtr, [In] int size);

            internal static void DlcGetInPlatform(OnGetStatus2 callback, string appId)
            {
                if (IntPtr.Size == 8)
                {
                    DlcGetDlcIsReady64(callback, appId);
                }
                else
                {
                    DlcGetDlcIsReady32(callback, appId);
                }
            }

            [DllImport("tellemex_platform_api", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tellemex_platform_orbit_dlc_get_dlc_is_ready")]
            private static extern void DlcGetDlcIsReady32(OnGetStatus2 callback, string appId);

            [DllImport("tellemex_platform_api64", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tellemex_platform_orbit_dlc_get_dlc_is_ready")]
            private static extern void DlcGetDlcIsReady64(OnGetStatus2 callback, string appId);

            /// <summary>
            /// Unlike the callback-based wrappers, this one returns the native function's integer
            /// result directly.
            /// </summary>
            internal static int EventSendInPlatform(string data)
            {
                if (IntPtr.Size == 8)
                {
                    return EventSendEvent64(data);
                }
                else
                {
                    return EventSendEvent32(data);
                }
            }

            [DllImport("tellemex_platform_api", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tellemex_platform_orbit_event_send_event")]
            private static extern int EventSendEvent32(string data);

            [DllImport("tellemex_platform_api64", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tellemex_platform_orbit_event_send_event")]
            private static extern int EventSendEvent64(string data);

            /// <summary>
            /// Static delegate for license replies; keeping it in a field keeps it alive while
            /// native code holds its pointer.
            /// </summary>
            private static readonly LicenseOnGetLicense GetLicenseHandler = LicenseGetLicenseHandler;

            /// <summary>
            /// Id and key from the most recent LicenseGetInPlatform call; the handler verifies
            /// every reply with these, whichever request it answers.
            /// </summary>
            private static string _appId = "";

            private static string _appKey = "";

            /// <summary>
            /// Pending license callbacks; each native reply notifies and removes every entry, so
            /// one reply completes all requests waiting at that time.
            /// </summary>
            internal static List<LicenseGetLicenseCallbackInPlatform> LicenseGetLicenseCallbacks { get; } = new List<LicenseGetLicenseCallbackInPlatform>();

            /// <summary>
            /// The handler returns 0 on every path to the native caller.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate int LicenseOnGetLicense([MarshalAs(UnmanagedType.LPStr)] string message, [MarshalAs(UnmanagedType.LPStr)] string signature);

            /// <summary>
            /// Sorts a reply into one of four cases. An empty message fails with 90003. An empty
            /// signature is read as a JSON error. A bad signature fails with 90001. A verified
            /// message is decoded and its times are passed to OnSuccess.
            /// </summary>
            private static int LicenseGetLicenseHandler([MarshalAs(UnmanagedType.LPStr)] string message, [MarshalAs(UnmanagedType.LPStr)] string signature)
            {
                Logger.GetInstance(typeof(Client)).Debug("Raw message: " + message);
                Logger.GetInstance(typeof(Client)).Debug("Raw signature: " + signature);

                if (string.IsNullOrEmpty(message))
                {
                    // Walking from the end lets each Remove drop the current entry without
                    // shifting entries still to be visited.
                    for (var i = LicenseGetLicenseCallbacks.Count - 1; i >= 0; i--)
                    {
                        var callback = LicenseGetLicenseCallbacks[i];
                        callback.OnFailure(90003, "License message is empty");
                        LicenseGetLicenseCallbacks.Remove(callback);
                    }

                    return 0;
                }

                if (string.IsNullOrEmpty(signature))
                {
                    var resultJsonObject = JsonFactory.GetInstance().GetJsonObject(message);
                    // A missing JSON object or a missing code both give 99999; a missing message
                    // gives an empty string.
                    var errorCode = resultJsonObject?.ParseInt("code", 99999) ?? 99999;
                    var errorMessage = resultJsonObject?.ParseString("message", string.Empty) ?? string.Empty;
                    for (var i = LicenseGetLicenseCallbacks.Count - 1; i >= 0; i--)
                    {
                        var callback = LicenseGetLicenseCallbacks[i];
                        callback.OnFailure(errorCode, errorMessage);
                        LicenseGetLicenseCallbacks.Remove(callback);
                    }

                    return 0;
                }

                // Verification uses the id and key stored by the latest LicenseGetInPlatform call.
                if (!VerifyMessage(_appId, _appKey, message, signature))
                {
                    for (var i = LicenseGetLicenseCallbacks.Count - 1; i >= 0; i--)
                    {
                        var callback = LicenseGetLicenseCallbacks[i];
                        callback.OnFailure(90001, "License verification failed");
                        LicenseGetLicenseCallbacks.Remove(callback);
                    }

                    return 0;
                }

                // Everything after the first newline is taken as base64; with no newline, IndexOf
                // gives -1, so the start index is 0 and the whole message is decoded. Invalid
                // base64 makes Convert.FromBase64String throw.
                var resultBase64 = message.Substring(message.IndexOf("\n", StringComparison.Ordinal) + 1);
                var resultData = Convert.FromBase64String(resultBase64);
                var resultString = Encoding.UTF8.GetString(resultData);
                var resultJsonObject2 = JsonFactory.GetInstance().GetJsonObject(resultString);
                Logger.GetInstance(typeof(Client)).Debug("License: " + resultString);
                // A missing field or an unparsable JSON payload gives -1 for that time.
                var issueTime = resultJsonObject2?.ParseLong("issueTime", -1L) ?? -1L;
                var expirationTime = resultJsonObject2?.ParseLong("expirationTime", -1L) ?? -1L;
                for (var i = LicenseGetLicenseCallbacks.Count - 1; i >= 0; i--)
                {
                    var callback = LicenseGetLicenseCallbacks[i];
                    callback.OnSuccess(issueTime, expirationTime);
                    LicenseGetLicenseCallbacks.Remove(callback);
                }

                return 0;
            }

            /// <summary>
            /// Stores appId and appKey for the handler, queues the callback unless it is null, then
            /// starts the native request with the static handler.
            /// </summary>
            public static void LicenseGetInPlatform(LicenseGetLicenseCallbackInPlatform callback, string appId, string appKey)
            {
                _appId = appId;
                _appKey = appKey;
                if (callback != null)
                {
                    LicenseGetLicenseCallbacks.Add(callback);
                }

                LicenseGet(GetLicenseHandler, _appId, _appKey);
            }

            /// <summary>
            /// Base type for entries in LicenseGetLicenseCallbacks; the handler calls exactly one
            /// of these methods per entry and then removes it.
            /// </summary>
            internal abstract class LicenseGetLicenseCallbackInPlatform
            {
                public abstract void OnSuccess(long issueTime, long expirationTime);

                public abstract void OnFailure(int errorCode, string errorMessage);
            }

            private static void LicenseGet(LicenseOnGetLicense callback, string appId, string appKey)
            {
                if (IntPtr.Size == 8)
                {
                    LicenseGetLicense64(callback, appId, appKey);
                }
                else
                {
                    LicenseGetLicense32(callback, appId, appKey);
                }
            }

            [DllImport("tellemex_platform_api", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tellemex_platform_orbit_license_get_license2")]
            private static extern void LicenseGetLicense32(LicenseOnGetLicense callback, string appId, string appKey);

            [DllImport("tellemex_platform_api64", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tellemex_platform_orbit_license_get_license2")]
            private static extern void LicenseGetLicense64(LicenseOnGetLicense callback, string appId, string appKey);

            internal static void PartnerGetUserTokenInPlatform(OnGetStatus2 callback, string appId)
            {
                if (IntPtr.Size == 8)
                {
                    PartnerGetUserToken64(callback, appId);
                }
                else
                {
                    PartnerGetUserToken32(callback, appId);
                }
            }

            [DllImport("tellemex_platform_api", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tellemex_platform_orbit_partner_get_user_token")]
            private static extern void PartnerGetUserToken32(OnGetStatus2 callback, string appId);

            [DllImport("tellemex_platform_api64", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tellemex_platform_orbit_partner_get_user_token")]
            private static extern void PartnerGetUserToken64(OnGetStatus2 callback, string appId);

            internal static void PartnerIsGetUserTokenReadyInPlatform(OnGetStatus callback)
            {
                if (IntPtr.Size == 8)
                {
                    PartnerIsGetUserTokenReady64(callback);
                }
                else
                {
                    PartnerIsGetUserTokenReady32(callback);
                }
            }

            [DllImport("tellemex_platform_api", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tellemex_platform_orbit_partner_get_user_token_is_ready")]
            private static extern void PartnerIsGetUserTokenReady32(OnGetStatus callback);

            [DllImport("tellemex_platform_api64", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tellemex_platform_orbit_partner_get_user_token_is_ready")]
            private static extern void PartnerIsGetUserTokenReady64(OnGetStatus callback);

            internal static void RuntimeGetModeInPlatform(RuntimeOnGetMode callback)
            {
                if (IntPtr.Size == 8)
                {
                    RuntimeGetMode64(callback);
                }
                else
                {
                    RuntimeGetMode32(callback);
                }
            }

            [DllImport("tellemex_platform_api", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tellemex_platform_orbit_runtime_get_runtime_mode")]
            private static extern void RuntimeGetMode32(RuntimeOnGetMode callback);

            [DllImport("tellemex_platform_api64", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tellemex_platform_orbit_runtime_get_runtime_mode")]
            private static extern void RuntimeGetMode64(RuntimeOnGetMode callback);

            internal static void UserGetAvatarUrlInPlatform(OnGetStatus2 callback)
            {
                if (IntPtr.Size == 8)
                {
                    UserGetAvatarUrl64(callback);
                }
                else
                {
                    UserGetAvatarUrl32(callback);
                }
            }

            [DllImport("tellemex_platform_api", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tellemex_platform_orbit_user_get_avatar_url")]
            private static extern void UserGetAvatarUrl32(OnGetStatus2 callback);

            [DllImport("tellemex_platform_api64", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tellemex_platform_orbit_user_get_avatar_url")]
            private static extern void UserGetAvatarUrl64(OnGetStatus2 callback);

            internal static void UserGetNameInPlatform(OnGetStatus2 callback)
            {
                if (IntPtr.Size == 8)
                {
                    UserGetName64(callback);
                }
                else
                {
                    UserGetName32(callback);
                }
            }

            [DllImport("tellemex_platform_api", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tellemex_platform_orbit_user_get_name")]
            private static extern void UserGetName32(OnGetStatus2 callback);

            [DllImport("tellemex_platform_api64", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tellemex_platform_orbit_user_get_name")]
            private static extern void UserGetName64(OnGetStatus2 callback);

            internal static void UserGetPublicIdInPlatform(OnGetStatus2 callback)
            {
                if (IntPtr.Size == 8)
                {
                    UserGetPublicId64(callback);
                }
                else
                {
                    UserGetPublicId32(callback);
                }
            }

            [DllImport("tellemex_platform_api", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tellemex_platform_orbit_user_get_public_id")]
            private static extern void UserGetPublicId32(OnGetStatus2 callback);

            [DllImport("tellemex_platform_api64", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tellemex_platform_orbit_user_get_public_id")]
            private static extern void UserGetPublicId64(OnGetStatus2 callback);

            /// <summary>
            /// Returns true only when the RSA signature matches; any exception is logged and gives
            /// false.
            /// </summary>
            private static bool VerifyMessage(string appId, string appKey, string message, string signature)
            {
                try
                {
                    // appKey is read as a PEM public key into an RSA provider.
                    var rsa = PEMKeyLoader.CryptoServiceProviderFromPublicKeyInfo(appKey);
                    var signatureBase64 = Convert.FromBase64String(signature);
                    // The checked bytes are the UTF-8 form of appId, a newline, then the whole
                    // message, so a reply signed for another appId does not verify.
                    var messageBytes = Encoding.UTF8.GetBytes(appId + "\n" + message);
                    // VerifyData hashes the bytes with SHA-1, whose OID comes from MapNameToOID,
                    // and checks the decoded signature against that hash.
                    var verified = rsa.VerifyData(messageBytes, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA1"), signatureBase64);
                    return verified;
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(Client)).Error("Can not verify message: " + e.Message);
                }

                return false;
            }

            /// <summary>
            /// Cdecl on each callback delegate must match how the native library invokes the
            /// pointer it is given.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void OnGetStatus(int status);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void OnGetStatus2(int status, string message);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void RuntimeOnGetMode(int result, Runtime.Mode runtimeMode);

            /// <summary>
            /// LPStr marshals the reply as a narrow null-terminated string.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void WrapKeyOnGetKey([MarshalAs(UnmanagedType.LPStr)] string message);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void AppKeyOnGetKey([MarshalAs(UnmanagedType.LPStr)] string message);

            /// <summary>
            /// forceUpdate uses the default bool marshalling, a 4-byte Win32 BOOL.
            /// </summary>
            internal static void WrapKeyGetKeyInPlatform(WrapKeyOnGetKey callback, string contentId, string bindingId, bool forceUpdate)
            {
                if (IntPtr.Size == 8)
                {
                    WrapKeyGetKey64(callback, contentId, bindingId, forceUpdate);
                }
                else
                {
                    WrapKeyGetKey32(callback, contentId, bindingId, forceUpdate);
                }
            }

            [DllImport("tellemex_platform_api", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tellemex_platform_orbit_wrapkey_get_key")]
            private static extern void WrapKeyGetKey32(WrapKeyOnGetKey callback, string contentId, string bindingId, bool forceUpdate);

            [DllImport("tellemex_platform_api64", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tellemex_platform_orbit_wrapkey_get_key")]
            private static extern void WrapKeyGetKey64(WrapKeyOnGetKey callback, string contentId, string bindingId, bool forceUpdate);
        }
    }
}
