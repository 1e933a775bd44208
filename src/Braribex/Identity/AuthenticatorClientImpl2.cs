/*
 * Starts or reaches an authenticator that listens on a local RPC (ncalrpc) endpoint and keeps the
 * client used to talk to it. initialize first builds a client and pings the endpoint. If that
 * throws, it launches the authenticator executable in agent mode and blocks until the agent
 * signals a named event, the process exits, or 300 seconds pass. It then builds the client again.
 * The base class reaches the client through clientApi, which stays null until a client has been
 * built.
 */
using Braribex.Identity.RpcLibrary;
using Braribex.Identity.RpcTransport;
using Microsoft.Win32.SafeHandles;
using System;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Braribex.Identity
{
    internal class AuthenticatorClientImpl2 : AuthenticatorClientBase
    {
        private static readonly Common.Log.Logger Log = Common.Log.Logger.GetInstance(typeof(AuthenticatorClientImpl2));
        private const int DEFAULT_LAUNCH_AGENT_TIMEOUT_IN_SEC = 300;
        private RpcClientApi _clientApi = null;
        
        private string _path = null;
        private string _eventName = null;
        private string _endpoint = null;

        public AuthenticatorClientImpl2(string path, string eventName, string endpoint)
        {
            _path = path;
            _eventName = eventName;
            _endpoint = endpoint;
        }

        protected override RpcClientApi clientApi
        {
            get { return _clientApi; }
        }

        public void initialize()
        {
            // Once a client exists, later calls do nothing; if the launch throws, _clientApi stays
            // null, so the next call tries again from the start.
            if (_clientApi == null)
            {
                try
                {
                    prepareRpcClient();
                    ping();
                }
                catch (Exception e)
                {
                    Log.Warn(e);
                    // Cleared before launching so a failed launch leaves no half-made client
                    // behind; after a successful launch the new client is not pinged.
                    _clientApi = null;
                    launchAuthenticator();
                    prepareRpcClient();
                }
            }
        }

        private void prepareRpcClient()
        {
            Braribex.Identity.RpcLibrary.Log.VerboseEnabled = true;
            Guid service = new Guid("{78323803-786F-4f7b-908d-b2e89c41d45f}");
            _clientApi = new RpcClientApi(service, RpcProtseq.ncalrpc, null, _endpoint);
            _clientApi.AuthenticateAs(RpcClientApi.Self);
        }

        private void launchAuthenticator()
        {
            Log.Info("launchAuthenticator");

            // start specified executable and wait for it died
            var eventAccessRule = new EventWaitHandleAccessRule(
                                                        new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                                                        EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize,
                                                        System.Security.AccessControl.AccessControlType.Allow
                                                        );
            var eventSecurity = new EventWaitHandleSecurity();
            eventSecurity.AddAccessRule(eventAccessRule);
            bool createdNew = false;
            // The event is auto-reset and starts unsignaled; if an event with this name already
            // exists, it is opened and createdNew is false. The access rule lets members of
            // built-in Users set the event and wait on it.
            EventWaitHandle agentReadyEvent = EventWaitHandleAcl.Create(false, EventResetMode.AutoReset, _eventName, out createdNew, eventSecurity);

            Process authenticatorProcess;
            ManualResetEvent watcher;

            try
            {
                Braribex.Identity.Common.Interop.Windows.DnsFlushResolverCache();// flush resolver cache before launching the agent
            }
            catch(Exception e)
            {
                Log.Error("Can not flush DNS cache: " + e.Message);
            }
            authenticatorProcess = new Process();
            authenticatorProcess.StartInfo.FileName = _path;
            // The agent gets the same event name and endpoint, so it signals this event and
            // listens where prepareRpcClient connects.
            authenticatorProcess.StartInfo.Arguments = "--mode agent --event " + _eventName + " --endpoint " + _endpoint;
            authenticatorProcess.Start();
            // The process handle becomes signaled when the process exits; ownsHandle is false, so
            // this wrapper does not close the handle that Process owns.
            watcher = new ManualResetEvent(true) { SafeWaitHandle = new SafeWaitHandle(authenticatorProcess.Handle, false) };

            WaitHandle[] events = { watcher, agentReadyEvent };

            const int WAIT_TIMEOUT = 0x102;
            // WaitAny returns the index of the signaled handle: 0 means the process exited, 1
            // means the agent is ready, and 0x102 means the wait timed out. The limit is 300 *
            // 1000 = 300000 ms.
            var reason = WaitHandle.WaitAny(events, DEFAULT_LAUNCH_AGENT_TIMEOUT_IN_SEC * 1000);
            agentReadyEvent.Close();
            if (WAIT_TIMEOUT == reason)
            {
                Log.Error("Timeout! Authenticator cannot be launched in resonable time");
                throw new InvalidOperationException("cannot initialize authenticator properly, timeout.");
            }
            else
            {
                if (reason == 0)
                {
                    Log.Error("Authenticator launch failed");
                    throw new InvalidOperationException("cannot initialize authenticator, authenticator died.");
                }
                else
                {
                    // Only reason 1 gets here: the agent set the ready event.
                    Log.Info("Authenticator launched success on endpoint={0}", _endpoint);
                }
            }
        }
    }
}
