/*
 * Reads installed-program entries from the machine-wide Uninstall registry key, looking in both
 * the 32-bit and 64-bit registry views. IsInstalled checks whether any entry's display name equals
 * a given name, and ListInstalled returns the name and version of each entry that has a display
 * name. Both walk every subkey of Uninstall and read its values through the GetStringValue helper.
 */
using System;
using System.Collections.Generic;
using Braribex.Vita.Core.Runtime;
using Braribex.Vita.Core.Util;
using Microsoft.Win32;

namespace Braribex.Tellemex.Platform.Diagnostics
{
    internal class PackageManager
    {
        public class Package
        {
            public string Name { get; set; }

            public string Version { get; set; }
        }

        /// <summary>
        /// Reads a value of an Uninstall entry in the registry view its parent key was opened in.
        /// </summary>
        private static string GetStringValue(RegistryKey uninstallKey, string name, string valueName)
        {
            using (var entryKey = uninstallKey.OpenSubKey(name))
            {
                // Yields null when the entry key cannot be opened or when the value is missing or
                // not a string, such as a DWORD.
                return entryKey?.GetValue(valueName) as string;
            }
        }

        public static bool IsInstalled(string packageName)
        {
            return IsInstalledOnWindows(packageName);
        }

        private static bool IsInstalledOnWindows(string packageName)
        {
            // The 32-bit view is searched first, and the 64-bit view only when no match was found
            // there.
            return IsInstalledOnWindows(packageName, RegistryView.Registry32) || IsInstalledOnWindows(packageName, RegistryView.Registry64);
        }

        private static bool IsInstalledOnWindows(string packageName, RegistryView view)
        {
            if (string.IsNullOrWhiteSpace(packageName))
            {
                return false;
            }
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            {
                {
                    using (var uninstallKey = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", RegistryKeyPermissionCheck.ReadSubTree))
                    {
                        // A missing Uninstall key in this view counts as not installed rather than
                        // as an error.
                        if (uninstallKey == null)
                        {
                            return false;
                        }
                        foreach (string entryName in uninstallKey.GetSubKeyNames())
                        {
                            string displayName = GetStringValue(uninstallKey, entryName, "DisplayName");
                            // Whole-name comparison ignoring case under the current culture; a
                            // partial name does not match, and entries without a display name
                            // compare as unequal.
                            if (packageName.Equals(displayName, StringComparison.CurrentCultureIgnoreCase))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        public static List<Package> ListInstalled()
        {
            // Results of the two views are concatenated without removing duplicates, 32-bit
            // entries first.
            List<Package> list = ListInstalledOnWindows(RegistryView.Registry32);
            list.AddRange(ListInstalledOnWindows(RegistryView.Registry64));
            return list;
        }

        private static List<Package> ListInstalledOnWindows(RegistryView view)
        {
            var list = new List<Package>();
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            {
                {
                    using (var uninstallKey = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", RegistryKeyPermissionCheck.ReadSubTree))
                    {
                        if (uninstallKey == null)
                        {
                            return list;
                        }
                        foreach (string name in uninstallKey.GetSubKeyNames())
                        {
                            string displayName = GetStringValue(uninstallKey, name, "DisplayName");
                            // Entries without a display name are skipped; a missing version is
                            // kept as null.
                            if (!string.IsNullOrWhiteSpace(displayName))
                            {
                                string displayVersion = GetStringValue(uninstallKey, name, "DisplayVersion");
                                var item = new Package
                                {
                                    Name = displayName,
                                    Version = displayVersion
                                };
                                list.Add(item);
                            }
                        }
                    }
                }
            }
            return list;
        }
    }
}
