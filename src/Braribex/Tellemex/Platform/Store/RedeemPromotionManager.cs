/*
 * Wraps device registration and redeem-code lookups in one fixed pattern. Each public method first
 * rejects missing input with an InvalidData status. It then hands the work to a protected abstract
 * hook that a subclass supplies, and logs any exception that hook throws instead of letting it
 * escape. Async and blocking forms exist side by side with the same checks, so callers always get
 * a result object back. When a hook throws, that object is a freshly constructed result whose
 * Status is Unknown, the first member of every status enum here. SetAccount follows the same shape
 * but returns a manager, falling back to the current instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Diagnostics;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Subclasses implement the On* hooks. When a hook is reached through the public wrappers
    /// below, it only ever receives a non-blank serial number or redeem code.
    /// </summary>
    internal abstract class RedeemPromotionManager : ServiceManagerFactory.IIdentifiable
    {
        /// <summary>
        /// Receives a device whose SerialNumber is non-null and not whitespace. It may throw,
        /// because CheckRegistrationAsync catches and logs.
        /// </summary>
        protected abstract Task<CheckRegistrationResult> OnCheckRegistrationAsync(HmdDeviceManager.HmdDeviceInfo hmdDeviceInfo);

        protected abstract Task<RegisterResult> OnRegisterAsync(HmdDeviceManager.HmdDeviceInfo hmdDeviceInfo);

        /// <summary>
        /// Receives a non-empty collection in which every element is non-null and has a non-blank
        /// SerialNumber.
        /// </summary>
        protected abstract Task<MultiRegisterResult> OnMultiRegisterAsync(
            IReadOnlyCollection<HmdDeviceManager.HmdDeviceInfo> hmdDeviceInfoList);

        /// <summary>
        /// Receives a redeem code that is non-null and not whitespace.
        /// </summary>
        protected abstract Task<CheckPreholdResult> OnCheckPreholdAsync(string redeemCode);

        protected abstract CheckRegistrationResult OnCheckRegistration(
            HmdDeviceManager.HmdDeviceInfo hmdDeviceInfo);

        protected abstract RegisterResult OnRegister(HmdDeviceManager.HmdDeviceInfo hmdDeviceInfo);

        protected abstract MultiRegisterResult OnMultiRegister(
            IReadOnlyCollection<HmdDeviceManager.HmdDeviceInfo> hmdDeviceInfo);

        protected abstract CheckPreholdResult OnCheckPrehold(string redeemCode);

        /// <summary>
        /// Returns the manager to use from then on, which may be this instance or another one.
        /// SetAccount passes it straight back to the caller.
        /// </summary>
        protected abstract RedeemPromotionManager OnSetAccount(Account account);

        protected abstract RedeemPromotionManager OnSetAccount(string accountId, string accountToken);

        public async Task<CheckRegistrationResult> CheckRegistrationAsync(
            HmdDeviceManager.HmdDeviceInfo hmdDeviceInfo)
        {
            // The null-conditional sends a null device here, as well as a device whose serial is
            // null, empty or whitespace, without calling the hook.
            if (string.IsNullOrWhiteSpace(hmdDeviceInfo?.SerialNumber))
            {
                return new CheckRegistrationResult
                {
                    Status = CheckRegistrationStatus.InvalidData
                };
            }

            // This is what the caller sees if the hook throws: Status is Unknown (the first enum
            // member, value 0) and IsRegistered is false.
            var result = new CheckRegistrationResult();
            try
            {
                // ConfigureAwait(false) lets the continuation run on any thread, since nothing
                // after the await needs the caller's context.
                result = await OnCheckRegistrationAsync(hmdDeviceInfo).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // The exception is logged in full and then absorbed, so the task completes
                // normally with the default result.
                Logger.GetInstance(typeof(RedeemPromotionManager)).Error(e.ToString(), nameof(CheckRegistrationAsync));
            }

            return result;
        }

        public async Task<RegisterResult> RegisterAsync(HmdDeviceManager.HmdDeviceInfo hmdDeviceInfo)
        {
            if (string.IsNullOrWhiteSpace(hmdDeviceInfo?.SerialNumber))
            {
                return new RegisterResult
                {
                    Status = RegisterStatus.InvalidData
                };
            }

            // If the hook throws, the caller gets RedeemCode as an empty string and Status as
            // Unknown.
            var result = new RegisterResult();
            try
            {
                result = await OnRegisterAsync(hmdDeviceInfo).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(RedeemPromotionManager)).Error(e.ToString(), nameof(RegisterAsync));
            }

            return result;
        }

        public async Task<MultiRegisterResult> MultiRegisterAsync(
            IReadOnlyCollection<HmdDeviceManager.HmdDeviceInfo> hmdDeviceInfoList)
        {
            // One bad entry rejects the whole batch. For example, three devices where the second
            // has serial "  " return InvalidData, and none of them reach the hook.
            if (hmdDeviceInfoList == null || hmdDeviceInfoList.Count == 0 ||
                hmdDeviceInfoList.Any(hmd => string.IsNullOrWhiteSpace(hmd?.SerialNumber)))
            {
                return new MultiRegisterResult
                {
                    Status = MultiRegisterStatus.InvalidData
                };
            }

            // If the hook throws, RedeemInfoList stays null because the property has no
            // initializer, so callers must check Status before reading it.
            var result = new MultiRegisterResult();
            try
            {
                result = await OnMultiRegisterAsync(hmdDeviceInfoList).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(RedeemPromotionManager)).Error(e.ToString(), nameof(MultiRegisterAsync));
            }

            return result;
        }

        public async Task<CheckPreholdResult> CheckPreholdAsync(string redeemCode)
        {
            // Null, empty and whitespace-only codes all stop here.
            if (string.IsNullOrWhiteSpace(redeemCode))
            {
                return new CheckPreholdResult
                {
                    Status = CheckPreholdStatus.InvalidData
                };
            }

            // If the hook throws, IsPreheld is false and Status is Unknown.
            var result = new CheckPreholdResult();
            try
            {
                result = await OnCheckPreholdAsync(redeemCode).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(RedeemPromotionManager)).Error(e.ToString(), nameof(CheckPreholdAsync));
            }

            return result;
        }

        /// <summary>
        /// Blocking twin of CheckRegistrationAsync with identical checks and fallback. It runs the
        /// hook on the calling thread.
        /// </summary>
        public CheckRegistrationResult CheckRegistration(HmdDeviceManager.HmdDeviceInfo hmdDeviceInfo)
        {
            if (string.IsNullOrWhiteSpace(hmdDeviceInfo?.SerialNumber))
            {
                return new CheckRegistrationResult
                {
                    Status = CheckRegistrationStatus.InvalidData
                };
            }

            var result = new CheckRegistrationResult();
            try
            {
                result = OnCheckRegistration(hmdDeviceInfo);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(RedeemPromotionManager)).Error(e.ToString(), nameof(CheckRegistration));
            }

            return result;
        }

        /// <summary>
        /// Blocking twin of RegisterAsync. An exception yields an empty RedeemCode and Status
        /// Unknown.
        /// </summary>
        public RegisterResult Register(HmdDeviceManager.HmdDeviceInfo hmdDeviceInfo)
        {
            if (string.IsNullOrWhiteSpace(hmdDeviceInfo?.SerialNumber))
            {
                return new RegisterResult
                {
                    Status = RegisterStatus.InvalidData
                };
            }

            var result = new RegisterResult();
            try
            {
                result = OnRegister(hmdDeviceInfo);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(RedeemPromotionManager)).Error(e.ToString(), nameof(Register));
            }

            return result;
        }

        /// <summary>
        /// Same batch rule as MultiRegisterAsync: a null or empty list, or any entry with a blank
        /// serial, gives InvalidData.
        /// </summary>
        public MultiRegisterResult MultiRegister(IReadOnlyCollection<HmdDeviceManager.HmdDeviceInfo> hmdDeviceInfoList)
        {
            if (hmdDeviceInfoList == null || hmdDeviceInfoList.Count == 0 ||
                hmdDeviceInfoList.Any(hmd => string.IsNullOrWhiteSpace(hmd?.SerialNumber)))
            {
                return new MultiRegisterResult
                {
                    Status = MultiRegisterStatus.InvalidData
                };
            }

            var result = new MultiRegisterResult();
            try
            {
                result = OnMultiRegister(hmdDeviceInfoList);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(RedeemPromotionManager)).Error(e.ToString(), nameof(MultiRegister));
            }

            return result;
        }

        /// <summary>
        /// Blocking twin of CheckPreholdAsync with the same blank-code check.
        /// </summary>
        public CheckPreholdResult CheckPrehold(string redeemCode)
        {
            if (string.IsNullOrWhiteSpace(redeemCode))
            {
                return new CheckPreholdResult
                {
                    Status = CheckPreholdStatus.InvalidData
                };
            }

            var result = new CheckPreholdResult();
            try
            {
                result = OnCheckPrehold(redeemCode);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(RedeemPromotionManager)).Error(e.ToString(), nameof(CheckPrehold));
            }

            return result;
        }

        public ServiceManagerFactory.IIdentifiable SetAccount(Account account)
        {
            // A null account leaves this manager in place and skips the hook entirely.
            if (account == null)
            {
                return this;
            }

            // Seeded with this instance so that a throwing hook still yields a usable manager: the
            // one the call was made on.
            RedeemPromotionManager manager = this;
            try
            {
                manager = OnSetAccount(account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(RedeemPromotionManager)).Error(e.ToString(), nameof(SetAccount));
            }

            return manager;
        }

        public ServiceManagerFactory.IIdentifiable SetAccount(string accountId, string accountToken)
        {
            // The id and the token must both be non-blank. If either is missing, the call does
            // nothing and returns this.
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }

            RedeemPromotionManager manager = this;
            try
            {
                manager = OnSetAccount(accountId, accountToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(RedeemPromotionManager)).Error(e.ToString(), nameof(SetAccount));
            }

            return manager;
        }

        /// <summary>
        /// On InvalidData or a caught exception, IsPreheld stays at its default of false, so read
        /// it together with Status.
        /// </summary>
        public class CheckPreholdResult
        {
            public bool IsPreheld { get; set; }

            public CheckPreholdStatus Status { get; set; }
        }

        public class CheckRegistrationResult
        {
            public bool IsRegistered { get; set; }

            public CheckRegistrationStatus Status { get; set; }
        }

        /// <summary>
        /// RedeemInfoList has no initializer and is null unless a hook sets it.
        /// </summary>
        public class MultiRegisterResult
        {
            public IReadOnlyCollection<RedeemInfo> RedeemInfoList { get; set; }

            public MultiRegisterStatus Status { get; set; }
        }

        /// <summary>
        /// Element type of MultiRegisterResult.RedeemInfoList. Its string fields start as empty
        /// strings rather than null, and RedeemStatus starts as Unknown.
        /// </summary>
        public class RedeemInfo
        {
            public string RedeemCode { get; set; } = string.Empty;

            public string HmdSN { get; set; } = string.Empty;

            public string DeviceType { get; set; } = string.Empty;

            public RedeemStatus RedeemStatus { get; set; }
        }

        public class RegisterResult
        {
            public string RedeemCode { get; set; } = string.Empty;

            public RegisterStatus Status { get; set; }
        }

        /// <summary>
        /// Unknown is listed first, so it is the value of Status in any result created with new.
        /// </summary>
        public enum CheckPreholdStatus
        {
            Unknown,
            Ok,
            InvalidData,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError
        }

        public enum CheckRegistrationStatus
        {
            Unknown,
            Ok,
            InvalidData,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError,
            /// <summary>
            /// Adds OutOfRedeemCode to the statuses shared with the other request enums.
            /// </summary>
            OutOfRedeemCode
        }

        public enum MultiRegisterStatus
        {
            Unknown,
            Ok,
            InvalidData,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError,
            NotAvailable
        }

        /// <summary>
        /// Each member carries a Description holding an upper-case, hyphenated text form, e.g.
        /// CampaignExpired with "CAMPAIGN-EXPIRED". Renaming a member does not change that text.
        /// </summary>
        public enum RedeemStatus
        {
            [Description("UNKNOWN")] Unknown,

            [Description("CREATED")] Created,

            [Description("ISSUED")] Issued,

            [Description("OUT-OF-REDEEM-CODE")] OutOfRedeemCode,

            [Description("INTERNAL-EXCEPTION")] InternalException,

            [Description("UNKNOWN-DEVICE")] UnknownDevice,

            [Description("CAMPAIGN-EXPIRED")] CampaignExpired
        }

        public enum RegisterStatus
        {
            Unknown,
            Ok,
            InvalidData,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError,
            /// <summary>
            /// AlreadyRegistered and OutOfRedeemCode extend the shared set for single-device
            /// registration.
            /// </summary>
            AlreadyRegistered,
            OutOfRedeemCode
        }
    }
}
