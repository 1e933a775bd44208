/*
 * Default install-check factory. Its listener reads a JSON request carrying an app ID, picks one
 * outcome and replies with a JSON object holding a numeric status code and a message. Both virtual
 * checks here only log and return false, so without an override every app is reported as not
 * installed.
 */
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Identity;
using System;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Orbit
{
    internal class DefaultContentInstallListenerFactory : ContentInstallListenerFactory
    {
        protected override ContentInstallListener OnGetContentInstallListener()
        {
            return new DefaultContentInstallListener();
        }

        public class DefaultContentInstallListener : ContentInstallListener
        {
            /// <summary>
            /// The reply has exactly two fields, statusCode and message. Zero marks the success
            /// outcomes, and 50012 or 50013 mark the failures.
            /// </summary>
            private static string ConvertResponseFrom(int statusCode, string message)
            {
                return JsonFactory.GetInstance().CreateJsonObject()
                    .Put("statusCode", statusCode)
                    .Put("message", message)
                    .ToString();
            }

            /// <summary>
            /// branch is passed by ref. An override that returns true and sets it to non-blank text
            /// makes the reply LAUNCH_BETA instead of LAUNCH_PROD.
            /// </summary>
            protected virtual bool OnCheckAppInstalled(string appId, ref string branch)
            {
                Logger.GetInstance(typeof(DefaultContentInstallListener)).Info("Check if \"" + appId + "\" is installed: NOT implemented", "OnCheckAppInstalled");
                return false;
            }

            protected virtual bool OnCheckPreloadedTellemexVRInstalled()
            {
                Logger.GetInstance(typeof(DefaultContentInstallListener)).Info("Check if preloaded TELLEMEX VR is installed: NOT implemented", "OnCheckPreloadedTellemexVRInstalled");
                return false;
            }

            protected override bool OnReceiveCheckAppInstalledMessage(Server.ITransfer transfer)
            {
                var requestData = Server.ReceiveStringRequestFrom(transfer);

                // When GetJsonObject yields null, the null-conditional leaves appId null, and the
                // request is answered with 50012 UNKNOWN_APP.
                var requestJson = JsonFactory.GetInstance().GetJsonObject(requestData);
                var appId = requestJson?.ParseString("appId");
                if (string.IsNullOrWhiteSpace(appId))
                {
                    Server.SendResponseTo(transfer, ConvertResponseFrom(50012, "UNKNOWN_APP"));
                    return true;
                }

                // This one hard-coded ID is answered by the separate preloaded check and never
                // reaches OnCheckAppInstalled.
                if ("com.braribex.vive.tellemexvr".Equals(appId))
                {
                    Server.SendResponseTo(transfer, OnCheckPreloadedTellemexVRInstalled() ? ConvertResponseFrom(0, "TELLEMEX_VR_ISINSTALLED") : ConvertResponseFrom(50013, "TELLEMEX_VR_NOT_INSTALLED"));
                    return true;
                }

                // Starts empty, so an override that returns true without touching branch produces
                // LAUNCH_PROD.
                var branch = string.Empty;
                if (OnCheckAppInstalled(appId, ref branch))
                {
                    Server.SendResponseTo(transfer, string.IsNullOrWhiteSpace(branch) ? ConvertResponseFrom(0, "LAUNCH_PROD") : ConvertResponseFrom(0, "LAUNCH_BETA"));
                    return true;
                }

                // Every path sends exactly one reply and returns true.
                Server.SendResponseTo(transfer, ConvertResponseFrom(50013, "APP_NOT_INSTALLED"));
                return true;
            }
        }
    }
}
