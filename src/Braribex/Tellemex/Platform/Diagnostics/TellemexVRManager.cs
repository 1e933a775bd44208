/*
 * Describes and launches a store-hosted VR application and starts app previews, with each public
 * entry point gated on Platform.IsWindows. On Windows, GetRuntimeList yields exactly one entry,
 * built from a configured app id or a feature default. LaunchRuntimeTellemexVRUri hands that
 * entry's run URI to the shell. The preview calls pass straight through to
 * OobeTellemexVRManager.Windows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Net;
using Braribex.Vita.Core.Runtime;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Diagnostics
{
    internal class TellemexVRManager
    {
        public static async Task<bool> StartPreviewAsync(string appId)
        {
            // The && short-circuits, so off Windows the awaited call is never made and the task
            // completes with false; ConfigureAwait(false) lets the continuation run without the
            // caller's synchronization context.
            return Braribex.Vita.Core.Runtime.Platform.IsWindows && await OobeTellemexVRManager.Windows.StartPreviewInPlatformAsync(appId).ConfigureAwait(false);
        }

        public static List<TellemexVRInfo> GetRuntimeList()
        {
            List<TellemexVRInfo> result = null;
            if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                result = TellemexVRManager.Windows.GetRuntimeListInStore();
            }
            return result ?? new List<TellemexVRInfo>();
        }

        /// <summary>
        /// Stops at the first entry the shell accepts; off Windows the list is empty, so nothing is
        /// launched and the result is false.
        /// </summary>
        public static bool LaunchRuntimeTellemexVRUri()
        {
            List<TellemexVRInfo> runtimeList = TellemexVRManager.GetRuntimeList();
            foreach (TellemexVRInfo tellemexVRInfo in runtimeList)
            {
                if (TellemexVRManager.Windows.LaunchRuntimeTellemexVRUri(tellemexVRInfo))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool StartPreview(string appId)
        {
            return Braribex.Vita.Core.Runtime.Platform.IsWindows && OobeTellemexVRManager.Windows.StartPreviewInPlatform(appId);
        }

        public class TellemexVRInfo
        {
            public string AppId { get; set; }

            public string AppUri { get; set; }
        }

        internal class Windows
        {
            internal static List<TellemexVRInfo> GetRuntimeListInStore()
            {
                List<TellemexVRInfo> list = new List<TellemexVRInfo>();
                string appId = FeatureFactory.Internal.StoreTellemexVRAppId;
                string customAppId = Config.GetInstance().Get("BraribexTellemexPlatformDiagnosticsStoreTellemexVRAppId", appId);
                string appUri = "vive://runapp/";
                appUri += customAppId;
                TellemexVRInfo item = new TellemexVRInfo
                {
                    AppId = customAppId,
                    AppUri = appUri,
                };
                list.Add(item);
                return list;
            }

            /// <summary>
            /// With ErrorDialog off, a failed shell launch throws here instead of showing a system
            /// dialog. A null info or AppUri leaves FileName null, so Start throws; every exception
            /// is logged and becomes false. The Process object is disposed in finally on both
            /// paths.
            /// </summary>
            internal static bool LaunchRuntimeTellemexVRUri(TellemexVRInfo tellemexVRInfo)
            {
                Process process = null;
                try
                {
                    string filename = tellemexVRInfo?.AppUri;
                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        FileName = filename,
                        UseShellExecute = true,
                        ErrorDialog = false
                    };
                    process = new Process
                    {
                        StartInfo = startInfo
                    };
                    process.Start();
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(TellemexVRManager)).Error("Can not launch TellemexVR: " + ex.Message, "LaunchRuntimeTellemexVRUri");
                }
                finally
                {
                    if (process != null)
                    {
                        process.Dispose();
                    }
                }
                return false;
            }
        }
    }
}
