using System;
using Microsoft.Win32;

namespace Braribex.Identity.Common.Util
{
    /// <summary>
    /// Reads the Windows registry. A missing key or value, or no registry (off Windows), gives the
    /// default.
    /// </summary>
    public static class Registry
    {
        public enum Hive
        {
            LocalMachine,
        }

        public static string GetStringValue(Hive hive, string key, string name, string defaultValue)
        {
            return Convert.ToString(GetValue(hive, key, name) ?? defaultValue);
        }

        public static int GetIntValue(Hive hive, string key, string name)
        {
            return Convert.ToInt32(GetValue(hive, key, name) ?? 0);
        }

        private static object GetValue(Hive hive, string key, string name)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                using (var subKey = baseKey.OpenSubKey(key))
                {
                    return subKey?.GetValue(name);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
