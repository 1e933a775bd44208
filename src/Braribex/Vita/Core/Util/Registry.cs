/*
 * Reads and writes single values under HKLM or HKCU. Each getter opens the hive and subkey in a
 * chosen view, reads the named value and keeps it only if its runtime type matches, otherwise
 * returning a default. Each setter creates the subkey if needed and writes a typed value. Inside
 * this namespace the name Registry means this class, so the code uses RegistryKey directly.
 */
using System;
using Microsoft.Win32;

namespace Braribex.Vita.Core.Util
{
    /// <summary>
    /// Windows registry helper. Off Windows, or on any failure, getters give the default and
    /// setters false.
    /// </summary>
    public static class Registry
    {
        public enum Hive
        {
            LocalMachine,
            CurrentUser
        }

        public static string GetStringValue(Hive hive, string key, string name)
        {
            return GetStringValue(hive, key, name, null);
        }

        public static string GetStringValue(Hive hive, string key, string name, string defaultValue)
        {
            // A value of another kind, such as a DWORD, is not converted and gives defaultValue
            // just like a missing one.
            return GetValue(hive, RegistryView.Default, key, name) is string value ? value : defaultValue;
        }

        public static int GetIntValue(Hive hive, string key, string name)
        {
            // A missing, non-DWORD or unreadable value gives 0, which cannot be told apart from a
            // stored 0.
            return GetValue(hive, RegistryView.Default, key, name) is int value ? value : 0;
        }

        /// <summary>
        /// Registry32 reads the 32-bit view whatever the process bitness is, and Registry64 below
        /// reads the 64-bit view.
        /// </summary>
        public static int GetDwordValue32(Hive hive, string key, string name, int defaultValue)
        {
            return GetValue(hive, RegistryView.Registry32, key, name) is int value ? value : defaultValue;
        }

        public static int GetDwordValue64(Hive hive, string key, string name, int defaultValue)
        {
            return GetValue(hive, RegistryView.Registry64, key, name) is int value ? value : defaultValue;
        }

        public static bool SetDwordValue(Hive hive, string key, string name, int value)
        {
            return SetValue(hive, key, name, value, RegistryValueKind.DWord);
        }

        public static bool SetStringValue(Hive hive, string key, string name, string value)
        {
            return SetValue(hive, key, name, value, RegistryValueKind.String);
        }

        private static RegistryHive ToRegistryHive(Hive hive)
        {
            // Any Hive other than CurrentUser, including an out-of-range cast, maps to
            // LocalMachine.
            return hive == Hive.CurrentUser ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
        }

        private static object GetValue(Hive hive, RegistryView view, string key, string name)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(ToRegistryHive(hive), view))
                using (var subKey = baseKey.OpenSubKey(key))
                {
                    // OpenSubKey opens the key read-only and returns null for a missing path, so
                    // the ?. gives null instead of throwing.
                    return subKey?.GetValue(name);
                }
            }
            catch (Exception)
            {
                // Denied access or a non-Windows platform ends here, and each getter turns the
                // null into its default.
                return null;
            }
        }

        private static bool SetValue(Hive hive, string key, string name, object value, RegistryValueKind kind)
        {
            try
            {
                // Writes always use the default view, which for a 32-bit process on 64-bit Windows
                // is the 32-bit view that GetDwordValue32 reads.
                using (var baseKey = RegistryKey.OpenBaseKey(ToRegistryHive(hive), RegistryView.Default))
                using (var subKey = baseKey.CreateSubKey(key))
                {
                    // CreateSubKey opens the key writable and creates missing parents; a write
                    // that is not allowed throws and makes the method return false.
                    subKey.SetValue(name, value, kind);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
