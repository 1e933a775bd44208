/*
 * Reads and changes the Windows FIPS algorithm policy and reads the UEFI Secure Boot state under
 * HKEY_LOCAL_MACHINE. Each public method returns Unknown off Windows and otherwise delegates to
 * the nested Windows class. Every registry read tries GetDwordValue32 first and GetDwordValue64
 * only when the default 13579 comes back; if both return 13579, the result is Refused. For FIPS,
 * the registry value is compared with whether this process can create an MD5 instance, and a
 * mismatch is reported as RebootRequired.
 */
namespace Braribex.Tellemex.Platform.Diagnostics.System
{
    using global::System;
    using global::System.Reflection;
    using global::System.Security.Cryptography;
    using Braribex.Vita.Core.Log;
    using Braribex.Vita.Core.Runtime;

    internal static class SecurityPolicyManager
    {
        private const string FipsRegistryKey = "SYSTEM\\CurrentControlSet\\Control\\Lsa\\FipsAlgorithmPolicy";

        private const string FipsValueName = "Enabled";

        private const string SecureBootRegistryKey = "SYSTEM\\CurrentControlSet\\Control\\SecureBoot\\State";
        
        private const string SecureBootValueName = "UEFISecureBootEnabled";

        /// <summary>
        /// Creating MD5 serves as a probe. A TargetInvocationException from MD5.Create yields false
        /// without logging, while any other exception is logged and also yields false.
        /// </summary>
        private static bool CanUseSystemMd5()
        {
            try
            {
                using (MD5.Create())
                {
                }
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException)
                {
                    return false;
                }
                Logger.GetInstance(typeof(SecurityPolicyManager)).Error("Unexpected exception when use system MD5", ex, "CanUseSystemMd5");
                return false;
            }
            return true;
        }

        public static FipsStatus IsFipsEnabled()
        {
            return Platform.IsWindows ? Windows.IsFipsEnabledInPlatform() : FipsStatus.Unknown;
        }

        public static SecureBootStatus IsSecureBootEnabled()
        {
            return Platform.IsWindows ? Windows.IsSecureBootEnabledInPlatform() : SecureBootStatus.Unknown;
        }

        public static FipsStatus ModifyFips(bool shouldBeEnabled)
        {
            return Platform.IsWindows ? Windows.ModifyFipsInPlatform(shouldBeEnabled) : FipsStatus.Unknown;
        }

        public enum FipsStatus
        {
            Unknown,
            Unchanged,
            Disabled,
            Enabled,
            Refused,
            RebootRequired
        }

        public enum SecureBootStatus
        {
            Unknown,
            Disabled,
            Enabled,
            Refused
        }

        internal static class Windows
        {
            internal static FipsStatus IsFipsEnabledInPlatform()
            {
                var regValue = Braribex.Vita.Core.Util.Registry.GetDwordValue32(Braribex.Vita.Core.Util.Registry.Hive.LocalMachine, FipsRegistryKey, FipsValueName, 13579);
                // 13579 was passed as the default, so getting it back means the 32-bit read found
                // no value and the 64-bit variant is tried.
                if (regValue == 13579)
                {
                    regValue = Braribex.Vita.Core.Util.Registry.GetDwordValue64(Braribex.Vita.Core.Util.Registry.Hive.LocalMachine, FipsRegistryKey, FipsValueName, 13579);
                }

                if (regValue == 13579)
                {
                    return FipsStatus.Refused;
                }
                // Worked case: registry 0 with MD5 usable gives Disabled, but registry 0 with MD5
                // refused means registry and process disagree, which is reported as
                // RebootRequired. Values other than 0 and 1 give Unknown.
                if (regValue == 0)
                {
                    return CanUseSystemMd5() ? FipsStatus.Disabled : FipsStatus.RebootRequired;
                }
                // This is the mirror image: 1 with MD5 refused gives Enabled, and 1 with MD5 still
                // usable gives RebootRequired.
                if (regValue == 1)
                {
                    return CanUseSystemMd5() ? FipsStatus.RebootRequired : FipsStatus.Enabled;
                }
                return FipsStatus.Unknown;
            }

            internal static SecureBootStatus IsSecureBootEnabledInPlatform()
            {
                var regValue = Braribex.Vita.Core.Util.Registry.GetDwordValue32(Braribex.Vita.Core.Util.Registry.Hive.LocalMachine, SecureBootRegistryKey, SecureBootValueName, 13579);
                if (regValue == 13579)
                {
                    regValue = Braribex.Vita.Core.Util.Registry.GetDwordValue64(Braribex.Vita.Core.Util.Registry.Hive.LocalMachine, SecureBootRegistryKey, SecureBootValueName, 13579);
                }

                if (regValue == 13579)
                {
                    return SecureBootStatus.Refused;
                }
                // Secure Boot has no MD5 cross-check, so the registry value alone decides, and any
                // value other than 0 or 1 gives Unknown.
                if (regValue == 0)
                {
                    return SecureBootStatus.Disabled;
                }
                if (regValue == 1)
                {
                    return SecureBootStatus.Enabled;
                }
                return SecureBootStatus.Unknown;
            }

            internal static FipsStatus ModifyFipsInPlatform(bool shouldBeEnabled)
            {
                var regValue = Braribex.Vita.Core.Util.Registry.GetDwordValue32(Braribex.Vita.Core.Util.Registry.Hive.LocalMachine, FipsRegistryKey, FipsValueName, 13579);
                if (regValue == 13579)
                {
                    regValue = Braribex.Vita.Core.Util.Registry.GetDwordValue64(Braribex.Vita.Core.Util.Registry.Hive.LocalMachine, FipsRegistryKey, FipsValueName, 13579);
                }

                if (regValue == 13579)
                {
                    return FipsStatus.Refused;
                }
                // The registry is written only when the current value differs from the request; a
                // matching value returns Unchanged without any write.
                if (regValue == 0)
                {
                    if (!shouldBeEnabled)
                    {
                        return FipsStatus.Unchanged;
                    }
                    // A failed write is reported as Refused. After a successful write the MD5
                    // probe decides: Enabled only if MD5 is already refused, otherwise
                    // RebootRequired.
                    if (!Braribex.Vita.Core.Util.Registry.SetDwordValue(Braribex.Vita.Core.Util.Registry.Hive.LocalMachine, FipsRegistryKey, FipsValueName, 1))
                    {
                        return FipsStatus.Refused;
                    }
                    return CanUseSystemMd5() ? FipsStatus.RebootRequired : FipsStatus.Enabled;
                }
                if (regValue == 1)
                {
                    if (shouldBeEnabled)
                    {
                        return FipsStatus.Unchanged;
                    }

                    // Disabling mirrors the enabling branch: the result is Disabled only if MD5
                    // already works, otherwise RebootRequired.
                    if (!Braribex.Vita.Core.Util.Registry.SetDwordValue(Braribex.Vita.Core.Util.Registry.Hive.LocalMachine, FipsRegistryKey, FipsValueName, 0))
                    {
                        return FipsStatus.Refused;
                    }
                    return CanUseSystemMd5() ? FipsStatus.Disabled : FipsStatus.RebootRequired;
                }
                // Values other than 0 or 1 are never overwritten and are reported as Unknown.
                return FipsStatus.Unknown;
            }
        }
    }
}
