using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Runtime;

namespace Braribex.Vita.Core.Diagnostics
{
    /// <summary>
    /// One request/reply exchange over a local named pipe. The provider finds the client's
    /// request in Output and puts its reply in Input. Each message is a 4-byte little-endian
    /// length followed by that many bytes of UTF-8.
    /// </summary>
    public class IpcChannel
    {
        private const int ConnectTimeoutInMilli = 3000;

        public string Input { get; set; }
        public string Output { get; set; }

        private static void WriteMessage(Stream stream, string message)
        {
            var bytes = Encoding.UTF8.GetBytes(message ?? string.Empty);
            stream.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        private static string ReadMessage(Stream stream)
        {
            var header = new byte[4];
            stream.ReadExactly(header, 0, 4);
            var bytes = new byte[BitConverter.ToInt32(header, 0)];
            stream.ReadExactly(bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(bytes);
        }

        public class Client
        {
            private string _name;

            /// <summary>
            /// A new client each call: every caller keeps its own pipe name.
            /// </summary>
            public static Client GetInstance()
            {
                return new Client();
            }

            public Client SetName(string name)
            {
                _name = name;
                return this;
            }

            public bool IsReady()
            {
                return !string.IsNullOrWhiteSpace(_name);
            }

            /// <summary>
            /// Sends the message and returns the reply, or null when no provider answered.
            /// </summary>
            public string Request(string message)
            {
                try
                {
                    using (var pipe = new NamedPipeClientStream(".", _name, PipeDirection.InOut))
                    {
                        pipe.Connect(ConnectTimeoutInMilli);
                        WriteMessage(pipe, message);
                        return ReadMessage(pipe);
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        public class Provider
        {
            private readonly object _lock = new object();
            private string _name;
            private CancellationTokenSource _cancellation;

            public Action<IpcChannel, FilePropertiesInfo> OnMessageHandled { get; set; }

            public static Provider GetInstance()
            {
                return new Provider();
            }

            public Provider SetName(string name)
            {
                _name = name;
                return this;
            }

            public bool IsRunning()
            {
                lock (_lock)
                {
                    return _cancellation != null;
                }
            }

            /// <summary>
            /// Starts answering on the pipe in the background; false when the pipe cannot be made.
            /// </summary>
            public bool Start()
            {
                lock (_lock)
                {
                    if (_cancellation != null)
                    {
                        return true;
                    }
                    NamedPipeServerStream server;
                    try
                    {
                        server = CreateServer();
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                    _cancellation = new CancellationTokenSource();
                    var token = _cancellation.Token;
                    Task.Run(() => ListenAsync(server, token));
                    return true;
                }
            }

            public bool Stop()
            {
                lock (_lock)
                {
                    _cancellation?.Cancel();
                    _cancellation = null;
                    return true;
                }
            }

            private NamedPipeServerStream CreateServer()
            {
                if (!Platform.IsWindows)
                {
                    return new NamedPipeServerStream(_name, PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                }
                // Any signed-in user may connect (a provider in a service serves desktop programs).
                var security = new PipeSecurity();
                security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,
                    PipeAccessRights.FullControl, AccessControlType.Allow));
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                    PipeAccessRights.ReadWrite, AccessControlType.Allow));
                return NamedPipeServerStreamAcl.Create(_name, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                    0, 0, security);
            }

            private async Task ListenAsync(NamedPipeServerStream server, CancellationToken token)
            {
                while (true)
                {
                    try
                    {
                        await server.WaitForConnectionAsync(token);
                    }
                    catch (Exception)
                    {
                        server.Dispose();
                        return;
                    }
                    var connected = server;
                    _ = Task.Run(() => Handle(connected));
                    try
                    {
                        server = CreateServer();
                    }
                    catch (Exception)
                    {
                        Stop();
                        return;
                    }
                }
            }

            private void Handle(NamedPipeServerStream pipe)
            {
                using (pipe)
                {
                    try
                    {
                        var channel = new IpcChannel {Output = ReadMessage(pipe)};
                        OnMessageHandled?.Invoke(channel, GetClientPropertiesInfo(pipe));
                        WriteMessage(pipe, channel.Input);
                        if (Platform.IsWindows)
                        {
                            pipe.WaitForPipeDrain();
                        }
                    }
                    catch (Exception)
                    {
                        // The client went away, or the handler failed: the client gets no reply.
                    }
                }
            }

            /// <summary>
            /// The client's executable (Windows), else null.
            /// </summary>
            private static FilePropertiesInfo GetClientPropertiesInfo(NamedPipeServerStream pipe)
            {
                try
                {
                    if (!Platform.IsWindows || !GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var pid))
                    {
                        return null;
                    }
                    var path = ProcessManager.GetProcessPathById((int) pid);
                    return string.IsNullOrWhiteSpace(path) ? null : FilePropertiesInfo.GetPropertiesInfo(new FileInfo(path));
                }
                catch (Exception)
                {
                    return null;
                }
            }

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId);
        }
    }
}
