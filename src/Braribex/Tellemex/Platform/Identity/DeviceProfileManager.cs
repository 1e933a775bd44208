/*
 * Defines the base for managers that detect, list and upload descriptions of a device: its
 * installed apps, headsets, runtimes and platform. Every public operation comes in a blocking form
 * and a Task-returning form, and each forwards straight to a protected abstract hook; the
 * parameterless list overloads pass showAll as false. The two SetAccount methods implement the
 * factory's IIdentifiable contract, so DefaultServiceManagerFactory can construct the registered
 * DefaultDeviceProfileManager and then give it credentials. The nested classes are the data
 * carried by those calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Diagnostics;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Identity
{
    internal abstract class DeviceProfileManager : ServiceManagerFactory.IIdentifiable
    {
        /// <summary>
        /// The Description text is the display form and can differ from the member name, for
        /// example TellemexM shows as "Tellemex M" and WaveVR as "WAVE". Unknown is 0 in each of
        /// these enums, so it is the value of any unset field.
        /// </summary>
        public enum AppType
        {
            [Description("Unknown")]
            Unknown,

            [Description("TellemexDesktop")]
            TellemexDesktop,

            [Description("Tellemex M")]
            TellemexM
        }

        public enum PlatformType
        {
            [Description("Unknown")]
            Unknown,

            [Description("Windows")]
            Windows,

            [Description("Android")]
            Android
        }

        public enum RuntimeType
        {
            [Description("Unknown")]
            Unknown,

            [Description("SteamVR")]
            SteamVR,

            [Description("WAVE")]
            WaveVR
        }

        public Task<DeviceProfile> DetectDeviceProfileAsync()
        {
            return OnDetectDeviceProfileAsync();
        }

        protected abstract Task<DeviceProfile> OnDetectDeviceProfileAsync();

        public Task<GetDeviceProfileListResult> GetDeviceProfileListAsync()
        {
            // Lists with showAll set to false; what showAll includes is decided by the subclass.
            return GetDeviceProfileListAsync(false);
        }

        public Task<GetDeviceProfileListResult> GetDeviceProfileListAsync(bool showAll)
        {
            return OnGetDeviceProfileListAsync(showAll);
        }

        protected abstract Task<GetDeviceProfileListResult> OnGetDeviceProfileListAsync(bool showAll);

        public Task<ServiceManagerFactory.ResultStatus> SendDeviceProfileAsync(DeviceProfile deviceProfile)
        {
            return OnSendDeviceProfileAsync(deviceProfile);
        }

        protected abstract Task<ServiceManagerFactory.ResultStatus> OnSendDeviceProfileAsync(DeviceProfile deviceProfile);

        public DeviceProfile DetectDeviceProfile()
        {
            return OnDetectDeviceProfile();
        }

        protected abstract DeviceProfile OnDetectDeviceProfile();

        public GetDeviceProfileListResult GetDeviceProfileList()
        {
            return GetDeviceProfileList(false);
        }

        public GetDeviceProfileListResult GetDeviceProfileList(bool showAll)
        {
            return OnGetDeviceProfileList(showAll);
        }

        protected abstract GetDeviceProfileListResult OnGetDeviceProfileList(bool showAll);

        public ServiceManagerFactory.ResultStatus SendDeviceProfile(DeviceProfile deviceProfile)
        {
            return OnSendDeviceProfile(deviceProfile);
        }

        protected abstract ServiceManagerFactory.ResultStatus OnSendDeviceProfile(DeviceProfile deviceProfile);

        /// <summary>
        /// A null account is a no-op. Exceptions from OnSetAccount are logged and swallowed, so the
        /// caller gets this back and can't tell failure from success by the return value alone.
        /// </summary>
        public ServiceManagerFactory.IIdentifiable SetAccount(Account account)
        {
            if (account == null)
            {
                return this;
            }
            try
            {
                return OnSetAccount(account);
            }
            catch (Exception exp)
            {
                Logger.GetInstance(typeof(DeviceProfileManager)).Error(exp.ToString(), "SetAccount");
            }
            return this;
        }

        protected abstract DeviceProfileManager OnSetAccount(Account account);

        /// <summary>
        /// Both values must be non-blank, or nothing is set. Example: a
        /// DefaultServiceManagerFactory built from a blank id and token keeps AccountId and
        /// AccountToken as empty strings, so the manager it hands out here is never given an
        /// account.
        /// </summary>
        public ServiceManagerFactory.IIdentifiable SetAccount(string accountId, string accountToken)
        {
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }
            try
            {
                return OnSetAccount(accountId, accountToken);
            }
            catch (Exception exp)
            {
                Logger.GetInstance(typeof(DeviceProfileManager)).Error(exp.ToString(), "SetAccount");
            }
            return this;
        }

        protected abstract DeviceProfileManager OnSetAccount(string accountId, string accountToken);

        public class AppInfo
        {
            /// <summary>
            /// App defaults to AppType.Unknown. AppVersion and ClientType have no initializer and
            /// start null, unlike the string fields of the other classes here, which start empty.
            /// </summary>
            public AppType App
            {
                get;
                set;
            }

            public string AppVersion
            {
                get;
                set;
            }

            public string ClientType
            {
                get;
                set;
            }
        }

        /// <summary>
        /// The three lists and the strings start empty, so a new profile can be filled without null
        /// checks. Platform starts as Unknown.
        /// </summary>
        public class DeviceProfile
        {
            public List<AppInfo> AppList { get; set; } = new List<AppInfo>();

            public string CustomName { get; set; } = string.Empty;

            public List<HmdInfo> HmdList { get; set; } = new List<HmdInfo>();

            public string MachineId { get; set; } = string.Empty;

            public PlatformType Platform { get; set; }

            public string PlatformVersion { get; set; } = string.Empty;

            public List<RuntimeInfo> RuntimeList { get; set; } = new List<RuntimeInfo>();
        }

        public class GetDeviceProfileListResult
        {
            public List<DeviceProfile> ProfileList { get; set; } = new List<DeviceProfile>();

            /// <summary>
            /// Defaults to ResultStatus.Unknown, the enum's zero member, until a subclass sets it.
            /// </summary>
            public ServiceManagerFactory.ResultStatus Status { get; set; }
        }

        public class HmdInfo
        {
            public string SerialNumber { get; set; } = string.Empty;

            public HmdDeviceManager.DeviceType Type { get; set; }

            public string UniqueId { get; set; } = string.Empty;
        }

        public class HostInfo
        {
            public string Platform { get; set; } = string.Empty;

            public string Type { get; set; } = string.Empty;

            public string Version { get; set; } = string.Empty;
        }

        public class RuntimeInfo
        {
            /// <summary>
            /// Defaults to RuntimeType.Unknown when not set.
            /// </summary>
            public RuntimeType Runtime
            {
                get;
                set;
            }

            public string RuntimeVersion { get; set; } = string.Empty;
        }
    }
}
