/*
 * Supplies a shared date-time format and reads the ForceStartService flag from the machine-wide
 * 64-bit registry view, treating any read failure as off.
 */
using Microsoft.Win32;
using System;
using System.IO;

namespace Braribex.Identity
{
    internal class Const
    {
        /// <summary>
        /// Four-digit year, two-digit month and day, and a 24-hour clock.
        /// </summary>
        public static readonly string STD_DATETIME_FORMAT = "yyyy/MM/dd HH:mm:ss";
    }

    internal static class Settings
    {
        private static readonly Common.Log.Logger Log = Common.Log.Logger.GetInstance(typeof(Settings));

        private static readonly string REG_KEY_IDENTITY_CLIENTS_DEFAULT = @"Software\BRARIBEX\BRARIBEX Account\Clients\Default";
        private static readonly string REG_FORCE_START_SERVICE_NAME = @"ForceStartService";
        private static readonly long REG_FORCE_START_SERVICE_DEFAULT = 0;// value in registry is number type

        public static bool doesForceStartService
        {
            get
            {
                long value = REG_FORCE_START_SERVICE_DEFAULT;
                try
                {
                    // A missing key makes OpenSubKey return null, so the chained call throws, and
                    // a negative DWORD overflows ToUInt32; both are caught below, leaving value at
                    // 0.
                    value = Convert.ToUInt32(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(REG_KEY_IDENTITY_CLIENTS_DEFAULT).GetValue(REG_FORCE_START_SERVICE_NAME, REG_FORCE_START_SERVICE_DEFAULT));
                }
                catch (IOException e)
                {
                    Log.Debug("cannot read {0} setting, exception={1}", REG_FORCE_START_SERVICE_NAME, e.Message);
                }
                catch (Exception e)
                {
                    Log.Debug("cannot read {0} setting, exception={1}", REG_FORCE_START_SERVICE_NAME, e.Message);
                }
                // Only exactly 1 enables the flag; 0, 2 or an absent value give false.
                return (1 == value);
            }
        }
    }
}
