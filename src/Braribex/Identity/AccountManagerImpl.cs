/*
 * Connects the account manager to a local service over RPC and lets the base class check, wait on
 * and start that Windows service. The constructor builds one RPC client on the local-machine
 * protocol (ncalrpc) with a fixed endpoint, authenticated as the calling process, and the base
 * reads it through clientApi. Authenticator clients are built from bundle values, and every
 * service operation opens its own ServiceController by the service name.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Braribex.Identity.Common.Log;
using Braribex.Identity.RpcTransport;
using Braribex.Identity.Exceptions;
using Braribex.Identity.RpcLibrary;

namespace Braribex.Identity
{
    [Guid("C1025E63-0B7E-4D53-ADA3-105A524A5C4D")]
    [ComVisible(true)]
    [ComSourceInterfaces(typeof(AccountEvent))]
    [ClassInterface(ClassInterfaceType.None)]
    internal class AccountManagerImpl : AccountManagerBase
    {
        private static readonly Logger Log = Logger.GetInstance(typeof(AccountManagerImpl));
        private Braribex.Identity.RpcTransport.RpcClientApi _clientApi = null;
        private const string BRARIBEX_ACCOUNT_SERVICE = @"BRARIBEX Account Service";

        public AccountManagerImpl()
        {
            // VerboseEnabled is a static flag, so turning it on here affects all RPC library
            // logging in the process, not just this client.
            Braribex.Identity.RpcLibrary.Log.VerboseEnabled = true;
            Guid GUID = new Guid("{78323803-786f-4f7b-908d-b2e89c41d45f}");
            _clientApi = new RpcClientApi(GUID, RpcProtseq.ncalrpc, null, "12345");
            _clientApi.AuthenticateAs(RpcClientApi.Self);
        }

        protected override RpcClientApi clientApi { get { return this._clientApi; } }

        protected override AuthenticatorClient getAuthenticator(Bundle bundle)
        {
            string path = bundle.getString("path");
            string eventName = bundle.getString("eventName");
            string endpoint = bundle.getString("endpoint");
            // The client is initialized before it is returned, so the base class only receives
            // clients that have gone through initialize.
            AuthenticatorClientImpl2 client = new AuthenticatorClientImpl2(path, eventName, endpoint);
            client.initialize();
            return client;
        }

        protected override bool doesForceStartService { get { return Settings.doesForceStartService; } }

        /// <summary>
        /// Each read creates a new ServiceController, so status, wait and start calls do not share
        /// an instance and each status read is current. Construction failures are logged and
        /// rethrown unchanged.
        /// </summary>
        private ServiceController serviceControl
        {
            get
            {
                try
                {
                    return new ServiceController(BRARIBEX_ACCOUNT_SERVICE);
                }
                catch (Exception e)
                {
                    Log.Error("cannot open BRARIBEX Account service, exception => {0}", e);
                    throw;
                }
            }
        }

        protected override ServiceControllerStatus serviceStatus { get { return serviceControl.Status; } }

        protected override void waitForServiceStatus(ServiceControllerStatus status, TimeSpan timeout)
        {
            serviceControl.WaitForStatus(status, timeout);
        }

        protected override void startService()
        {
            var service = serviceControl;
            try
            {
                service.Start();
            }
            catch (Exception e)
            {
                Log.Error("cannot start BRARIBEX Account service, exception => {0}", e);
                throw e;
            }
        }
    }
}
