using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Runtime;




namespace Braribex.Tellemex.Platform.Orbit
{
    internal static class Server
    {
        public static byte[] ReceiveByteArrayRequestFrom(ITransfer transfer)
        {
            if (transfer == null)
            {
                Logger.GetInstance(typeof(Server)).Error("Can not find available transfer to receive byte array request");
                return null;
            }

            int _;
            byte[] request;
            transfer.ReceiveData(out request, out _);

            return request;
        }

        public static string ReceiveStringRequestFrom(ITransfer transfer)
        {
            if (transfer == null)
            {
                Logger.GetInstance(typeof(Server)).Error("Can not find available transfer to receive string request");
                return null;
            }

            int _;
            byte[] request;
            transfer.ReceiveData(out request, out _);

            if (request == null)
            {
                return null;
            }
            return Encoding.UTF8.GetString(request);
        }

        public static void SetHostId(string hostId)
        {
            if (!Vita.Core.Runtime.Platform.IsWindows)
            {
                Logger.GetInstance(typeof(Server)).Error("Called on non-supported platform");
                return;
            }

            Windows.MessageProxySetHostIdInPlatform(hostId);
        }

        /// <summary>
        /// Adds one listener of each kind, made by its factory for the signed-in account, to the
        /// message proxy. The legacy listeners take the same ids, so they are left out.
        /// </summary>
        public static void Start(Identity.Account account)
        {
            if (!Vita.Core.Runtime.Platform.IsWindows)
            {
                Logger.GetInstance(typeof(Server)).Error("Called on non-supported platform");
                return;
            }

            foreach (var listener in new IMessageListener[]
                     {
                         ContentKeyListenerFactory.GetInstance(account).GetContentKeyListener(),
                         UserProfileListenerFactory.GetInstance(account).GetUserProfileListener(),
                         UserDlcListenerFactory.GetInstance(account).GetUserDlcListener(),
                         PartnerListenerFactory.GetInstance(account).GetPartnerListener(),
                         EventListenerFactory.GetInstance().GetEventListener(),
                         ContentInstallListenerFactory.GetInstance().GetContentInstallListener(),
                         ClientProfileListenerFactory.GetInstance().GetClientProfileListener()
                     })
            {
                MessageProxy.AddMessageListener(listener);
            }
        }

        public static void SendResponseTo(ITransfer transfer, byte[] response)
        {
            if (transfer == null)
            {
                Logger.GetInstance(typeof(Server)).Error("Can not find available transfer to send byte array response");
                return;
            }

            int _;
            transfer.SendData(response, out _);
        }

        public static void SendResponseTo(ITransfer transfer, string response)
        {
            if (transfer == null)
            {
                Logger.GetInstance(typeof(Server)).Error("Can not find available transfer to send string response");
                return;
            }

            int _;
            transfer.SendData(Encoding.UTF8.GetBytes(response), out _);
        }

        public class Handle : IDisposable
        {
            private IntPtr _nativePtr;

            private IntPtr _gcHandlePtr;

            internal Handle(IntPtr handle, IntPtr native)
            {
                _gcHandlePtr = handle;
                _nativePtr = native;

                Logger.GetInstance(typeof(Handle)).Info("Create handle with _nativePtr=" + _nativePtr.ToString("X")
                                                   + " _gcHandlePtr=" + _gcHandlePtr.ToString("X"));
            }

            ~Handle()
            {
                CloseHandle();
            }

            public void CloseHandle()
            {
                var gcHandlePtr = _gcHandlePtr;

                if (gcHandlePtr == IntPtr.Zero || _nativePtr == IntPtr.Zero)
                {
                    return;
                }

                //free GCHandle
                _gcHandlePtr = IntPtr.Zero;
                Logger.GetInstance(typeof(Handle)).Info("Close handle with handlePtr=" + gcHandlePtr.ToString("X"));

                FreeObjectHandle(gcHandlePtr);

                var ret = Windows.MessageProxySetProxyInPlatform(IntPtr.Zero, ref _nativePtr);
                if (_nativePtr != IntPtr.Zero || ret != 0)
                {
                    Logger.GetInstance(typeof(Handle)).Error("Something wrong with _nativePtr=" + _nativePtr.ToString("X") + " ret=" + ret);
                }
            }

            public static Handle CreateHandle(IMessageProxyListener obj)
            {
                if (obj == null)
                {
                    return new Handle(IntPtr.Zero, IntPtr.Zero);
                }

                var gcHandlePtr = IntPtr.Zero;
                IntPtr nativePtr = IntPtr.Zero;
                var gcHandle = GCHandle.Alloc(obj, GCHandleType.Weak);
                if (gcHandle.IsAllocated)
                {
                    gcHandlePtr = GCHandle.ToIntPtr(gcHandle);
                    if (Windows.MessageProxySetProxyInPlatform(gcHandlePtr, ref nativePtr) < 0)
                    {
                        gcHandle.Free();
                        gcHandlePtr = IntPtr.Zero;
                        nativePtr = IntPtr.Zero;
                    }
                }

                Logger.GetInstance(typeof(Handle)).Info("Try to create handle with handlePtr=" + gcHandlePtr);

                return new Handle(gcHandlePtr, nativePtr);
            }

            public void Dispose()
            {
                CloseHandle();

                GC.SuppressFinalize(this);
            }

            internal static void FreeObjectHandle(IntPtr objectHandle)
            {
                var gcHandle = GCHandle.FromIntPtr(objectHandle);
                if (gcHandle.IsAllocated)
                {
                    gcHandle.Free();
                }
            }

            public static object GetObjectFromHandle(IntPtr objectHandle)
            {
                object obj = null;
                var gcHandle = GCHandle.FromIntPtr(objectHandle);
                if (gcHandle.IsAllocated)
                {
                    obj = gcHandle.Target;
                    Logger.GetInstance(typeof(Handle)).Info("proxy is " + (obj?.ToString() ?? " NULL, ERROR!"));
                }
                else
                {
                    Logger.GetInstance(typeof(Handle)).Error("something is strange??");
                }
                return obj;
            }
        }

        public class MessageProxy : IMessageProxyListener
        {
            private static MessageProxy _instance;

            private Handle _messageProxyHandle;

            private readonly List<IMessageListener> _messageListeners = new List<IMessageListener>();

            private MessageProxy()
            {
            }

            private bool AddListener(IMessageListener listener)
            {
                if (listener == null)
                {
                    Logger.GetInstance(typeof(MessageProxy)).Error("Invalid listener");
                    return false;
                }

                if (_messageListeners.Contains(listener))
                {
                    Logger.GetInstance(typeof(MessageProxy)).Info("Listener is already in list");
                    return true;
                }

                var messageIds = listener.GetMessageIDs()?.ToList();
                if (messageIds == null || !messageIds.Any())
                {
                    Logger.GetInstance(typeof(MessageProxy)).Error("Listener has no message ID");
                    return false;
                }
                foreach (var anotherListener in _messageListeners)
                {
                    var anotherMessageIds = anotherListener.GetMessageIDs();
                    var conflictingIds = messageIds.Intersect(anotherMessageIds).ToList();
                    if (conflictingIds.Any())
                    {
                        Logger.GetInstance(typeof(MessageProxy)).Error("Listener conflict with "
                                                                       + anotherListener + ", message ID:"
                                                                       + string.Join(",", conflictingIds)
                        );
                        return false;
                    }
                }

                if (_messageListeners.Count == 0)
                {
                    _messageProxyHandle = Handle.CreateHandle(this);
                }
                _messageListeners.Add(listener);

                return true;
            }

            public static bool AddMessageListener(IMessageListener listener)
            {
                bool ret;
                lock (Lock)
                {
                    ret = GetInstance().AddListener(listener);
                }
                return ret;
            }

            internal static MessageProxy GetInstance()
            {
                return _instance ?? (_instance = new MessageProxy());
            }

            public bool OnMessageReceive(int messageId, IntPtr nativeTransfer)
            {
                var ret = false;

                var transfer = new Transfer();
                transfer.SetNative(nativeTransfer);

                IMessageListener[] listeners;
                lock (Lock)
                {
                    listeners = _messageListeners.ToArray();
                }

                foreach (var listener in listeners)
                {
                    if (listener != null)
                    {
                        try
                        {
                            if (listener.GetMessageIDs().Contains(messageId))
                            {
                                ret = listener.OnMessageReceive(messageId, transfer);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.GetInstance(typeof(MessageProxy)).Error(ex.ToString());
                        }
                        if (ret)
                        {
                            Logger.GetInstance(typeof(MessageProxy)).Info("Message handled by " + listener.GetType());
                            break;
                        }
                    }
                }

                if (!ret)
                {
                    Logger.GetInstance(typeof(MessageProxy)).Error("Unknown message ID=" + messageId);
                }

                transfer.SetNative(IntPtr.Zero);

                return ret;
            }

            private void RemoveListener(IMessageListener listener)
            {
                if (!_messageListeners.Contains(listener))
                {
                    return;
                }

                _messageListeners.Remove(listener);

                if (_messageListeners.Count != 0)
                {
                    return;
                }

                _messageProxyHandle.Dispose();
                _messageProxyHandle = null;
            }

            public static void RemoveMessageListener(IMessageListener listener)
            {
                lock (Lock)
                {
                    GetInstance().RemoveListener(listener);
                }
            }

            private static readonly object Lock = new object();
        }

        public class Transfer : ITransfer
        {
            private IntPtr _nativeTransfer = IntPtr.Zero;

            public int NativeReceiveData(ref byte[] buffer, out int received)
            {
                return Windows.ReceiveDataInPlatform(_nativeTransfer, ref buffer, out received);
            }

            public int NativeReceiveVariLenData(ref byte[] buffer, out int received)
            {
                return Windows.ReceiveVariLenDataInPlatform(_nativeTransfer, ref buffer, out received);
            }

            public int NativeSendData(byte[] data, out int sent)
            {
                return Windows.SendDataInPlatform(_nativeTransfer, data, out sent);
            }

            public int NativeSendVariLenData(byte[] data, out int sent)
            {
                return Windows.SendVariLenDataInPlatform(_nativeTransfer, data, out sent);
            }

            public int ReceiveData(out byte[] buffer, out int received)
            {
                byte[] requestBuffer = null;

                int headerReceived;
                var internalBuf = new byte[4];

                NativeReceiveData(ref internalBuf, out headerReceived);

                int sideLen = 0;
                if (headerReceived > 0)
                    sideLen = BitConverter.ToInt32(internalBuf, 0);
                Int32 sideReceived = -1;
                int result = 0;
                if (sideLen > 0)
                {
                    requestBuffer = new byte[sideLen];

                    result = NativeReceiveData(ref requestBuffer, out sideReceived);
                }

                if (result == 0)
                {
                    requestBuffer = null;
                }

                received = sideReceived;
                buffer = requestBuffer;

                return result;
            }

            public int SendData(byte[] data, out int sent)
            {
                return Windows.SendVariLenDataInPlatform(_nativeTransfer, data, out sent);
            }

            public void SetNative(IntPtr nativeTransfer)
            {
                _nativeTransfer = nativeTransfer;

                Logger.GetInstance(typeof(Transfer)).Debug("native = " + _nativeTransfer);
            }
        }

        internal static class Windows
        {
            private static readonly OnMessageReceive OnMessageReceiveHandler;

            [DllImport("tellemex_platform_api", EntryPoint = "tellemex_platform_orbit_message_proxy_receive_data",
                CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            private static extern int ReceiveData32([In] IntPtr transferPtr, [In, Out] IntPtr buffer, [In] int bufferSize, [In, Out] ref int received);
            [DllImport("tellemex_platform_api64", EntryPoint = "tellemex_platform_orbit_message_proxy_receive_data",
                CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            private static extern int ReceiveData64([In] IntPtr transferPtr, [In, Out] IntPtr buffer, [In] int bufferSize, [In, Out] ref int received);

            [DllImport("tellemex_platform_api", EntryPoint = "tellemex_platform_orbit_message_proxy_receive_vari_len_data",
                CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            private static extern int ReceiveVariLenData32([In] IntPtr transferPtr, [In, Out] IntPtr buffer, [In] int bufferSize, [In, Out] ref int received);
            [DllImport("tellemex_platform_api64", EntryPoint = "tellemex_platform_orbit_message_proxy_receive_vari_len_data",
                CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            private static extern int ReceiveVariLenData64([In] IntPtr transferPtr, [In, Out] IntPtr buffer, [In] int bufferSize, [In, Out] ref int received);

            [DllImport("tellemex_platform_api", EntryPoint = "tellemex_platform_orbit_message_proxy_register_provider",
                CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            private static extern int MessageProxyRegisterProvider32([In, Out] ref Provider provider);
            [DllImport("tellemex_platform_api64", EntryPoint = "tellemex_platform_orbit_message_proxy_register_provider",
                CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            private static extern int MessageProxyRegisterProvider64([In, Out] ref Provider provider);

            [DllImport("tellemex_platform_api", EntryPoint = "tellemex_platform_orbit_message_proxy_set_host_id",
                CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            private static extern void MessageProxySetHostId32([In] IntPtr hostIdPtr, [In] int size);
            [DllImport("tellemex_platform_api64", EntryPoint = "tellemex_platform_orbit_message_proxy_set_host_id",
                CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            private static extern void MessageProxySetHostId64([In] IntPtr hostIdPtr, [In] int size);

            [DllImport("tellemex_platform_api", EntryPoint = "tellemex_platform_orbit_message_proxy_send_data",
                CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            private static extern int SendData32([In] IntPtr transferPtr, [In] IntPtr data, [In] int size, [In, Out] ref int sent);
            [DllImport("tellemex_platform_api64", EntryPoint = "tellemex_platform_orbit_message_proxy_send_data",
                CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            private static extern int SendData64([In] IntPtr transferPtr, [In] IntPtr data, [In] int size, [In, Out] ref int sent);

            [DllImport("tellemex_platform_api", EntryPoint = "tellemex_platform_orbit_message_proxy_send_vari_len_data",
                CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            private static extern int SendVariLenData32([In] IntPtr transferPtr, [In] IntPtr data, [In] int size, [In, Out] ref int sent);
            [DllImport("tellemex_platform_api64", EntryPoint = "tellemex_platform_orbit_message_proxy_send_vari_len_data",
                CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            private static extern int SendVariLenData64([In] IntPtr transferPtr, [In] IntPtr data, [In] int size, [In, Out] ref int sent);

            [DllImport("tellemex_platform_api", EntryPoint = "tellemex_platform_orbit_message_proxy_set_proxy",
                CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            private static extern int MessageProxySetProxy32([In] IntPtr proxyPtr, [In, Out] ref IntPtr nativePtr);
            [DllImport("tellemex_platform_api64", EntryPoint = "tellemex_platform_orbit_message_proxy_set_proxy",
                CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            private static extern int MessageProxySetProxy64([In] IntPtr proxyPtr, [In, Out] ref IntPtr nativePtr);

            static Windows()
            {
                OnMessageReceiveHandler = OnMyMessageReceive;

                //load API dll
                Vita.Core.Runtime.Platform.LoadNativeLib(IntPtr.Size == 8 ? "x64/tellemex_platform_api64.dll" : "x86/tellemex_platform_api.dll");

                var provider = new Provider
                {
                    fnOnMessageReceive = OnMessageReceiveHandler
                };
                MessageProxyRegisterProvider(ref provider);
            }
            private static bool OnMyMessageReceive(IntPtr handlePtr, int messageId, IntPtr nativeTransfer)
            {
                var proxy = Handle.GetObjectFromHandle(handlePtr) as IMessageProxyListener;
                var ret = false;
                if (proxy != null)
                {
                    ret = proxy.OnMessageReceive(messageId, nativeTransfer);
                }
                return ret;
            }

            internal static void MessageProxyRegisterProvider(ref Provider provider)
            {
                if (IntPtr.Size == 8)
                {
                    MessageProxyRegisterProvider64(ref provider);
                }
                else
                {
                    MessageProxyRegisterProvider32(ref provider);
                }
            }

            internal static void MessageProxySetHostIdInPlatform(string hostId)
            {
                if (string.IsNullOrWhiteSpace(hostId))
                {
                    MessageProxySetHostId(IntPtr.Zero, 0);
                    return;
                }
                var bytes = Encoding.UTF8.GetBytes(hostId);
                var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                MessageProxySetHostId(handle.AddrOfPinnedObject(), bytes.Length);
                handle.Free();
            }

            private static void MessageProxySetHostId(IntPtr hostIdPtr, int size)
            {
                if (IntPtr.Size == 8)
                {
                    MessageProxySetHostId64(hostIdPtr, size);
                }
                else
                {
                    MessageProxySetHostId32(hostIdPtr, size);
                }
            }
            internal static int MessageProxySetProxyInPlatform(IntPtr proxyPtr, ref IntPtr nativePtr)
            {
                if (IntPtr.Size == 8)
                {
                    return MessageProxySetProxy64(proxyPtr, ref nativePtr);
                }
                return MessageProxySetProxy32(proxyPtr, ref nativePtr);
            }

            public static int ReceiveDataInPlatform(IntPtr nativeTransfer, ref byte[] buffer, out int received)
            {
                var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);

                var ret = -1;
                var result = ReceiveData(nativeTransfer, handle.AddrOfPinnedObject(), buffer.Length, ref ret);

                handle.Free();

                received = ret;

                return result;
            }

            private static int ReceiveData(IntPtr transferPtr, IntPtr buffer, int bufferSize, ref int received)
            {
                if (IntPtr.Size == 8)
                {
                    return ReceiveData64(transferPtr, buffer, bufferSize, ref received);
                }

                return ReceiveData32(transferPtr, buffer, bufferSize, ref received);
            }

            public static int ReceiveVariLenDataInPlatform(IntPtr nativeTransfer, ref byte[] buffer, out int received)
            {
                var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);

                var ret = -1;
                var result = ReceiveVariLenData(nativeTransfer, handle.AddrOfPinnedObject(), buffer.Length, ref ret);

                handle.Free();

                received = ret;

                return result;
            }

            private static int ReceiveVariLenData(IntPtr transferPtr, IntPtr buffer, int bufferSize, ref int received)
            {
                if (IntPtr.Size == 8)
                {
                    return ReceiveVariLenData64(transferPtr, buffer, bufferSize, ref received);
                }

                return ReceiveVariLenData32(transferPtr, buffer, bufferSize, ref received);
            }

            public static int SendDataInPlatform(IntPtr nativeTransfer, byte[] data, out int sent)
            {
                var handle = GCHandle.Alloc(data, GCHandleType.Pinned);

                var ret = -1;
                var result = SendData(nativeTransfer, handle.AddrOfPinnedObject(), data.Length, ref ret);

                handle.Free();

                sent = ret;

                return result;
            }

            private static int SendData(IntPtr transferPtr, IntPtr data, int size, ref int sent)
            {
                if (IntPtr.Size == 8)
                {
                    return SendData64(transferPtr, data, size, ref sent);
                }

                return SendData32(transferPtr, data, size, ref sent);
            }

            public static int SendVariLenDataInPlatform(IntPtr nativeTransfer, byte[] data, out int sent)
            {
                var handle = GCHandle.Alloc(data, GCHandleType.Pinned);

                var ret = -1;
                var result = SendVariLenData(nativeTransfer, handle.AddrOfPinnedObject(), data.Length, ref ret);

                handle.Free();

                sent = ret;

                return result;
            }

            private static int SendVariLenData(IntPtr transferPtr, IntPtr data, int size, ref int sent)
            {
                if (IntPtr.Size == 8)
                {
                    return SendVariLenData64(transferPtr, data, size, ref sent);
                }

                return SendVariLenData32(transferPtr, data, size, ref sent);
            }

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate bool OnMessageReceive(IntPtr handlePtr, int messageId, IntPtr transfer);

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
            internal struct Provider
            {
                public OnMessageReceive fnOnMessageReceive;
            }
        }

        public interface IMessageListener
        {
            IEnumerable<int> GetMessageIDs();

            //the first listener return true will stop the chain of responsibility
            bool OnMessageReceive(int messageId, ITransfer transfer);
        }

        public interface IMessageProxyListener
        {
            bool OnMessageReceive(int messageId, IntPtr nativeTransfer);
        }

        public interface ITransfer
        {
            int NativeReceiveData(ref byte[] buffer, out int received);
            int NativeReceiveVariLenData(ref byte[] buffer, out int received);
            int NativeSendData(byte[] data, out int sent);
            int NativeSendVariLenData(byte[] data, out int sent);
            int ReceiveData(out byte[] buffer, out int received);
            int SendData(byte[] data, out int sent);
        }
    }
}
