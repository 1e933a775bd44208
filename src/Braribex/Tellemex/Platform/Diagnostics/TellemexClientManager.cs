/*
 * Lists installed client products registered under a fixed LocalMachine key on Windows, and
 * returns an empty list on every other platform. GetRuntimeList hands off to
 * Windows.GetRuntimeListInPlatform, which scans the 64-bit registry view and then the 32-bit view
 * and joins the two results. Each subkey of the ClientProduct key becomes one TellemexClientInfo
 * whose Id is the subkey name. Its InstallDir, LaunchPath and Name values fill the object. An
 * entry is kept only when both an existing directory and a launch file that passes IsValidClient
 * were found. IsValidClient reads the BuiltinSubjectNames set that the static constructor fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Braribex.Vita.Core.Diagnostics;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Runtime;
using Braribex.Vita.Core.Util;
using Microsoft.Win32;

namespace Braribex.Tellemex.Platform.Diagnostics
{
    internal class TellemexClientManager
    {
        public static List<TellemexClientInfo> GetRuntimeList()
        {
            List<TellemexClientInfo> result = null;
            if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                result = Windows.GetRuntimeListInPlatform();
            }
            // On non-Windows platforms result stays null. The coalesce means callers always get a
            // list, possibly empty, and never null.
            return result ?? new List<TellemexClientInfo>();
        }

        public class TellemexClientInfo
        {
            public string Id { get; set; }

            public DirectoryInfo InstallDir { get; set; }

            public FileInfo LaunchPath { get; set; }

            public string Name { get; set; }
        }

        internal class Windows
        {
            static Windows()
            {
                // Matching in IsValidClient uses the HashSet default string comparer, so a subject
                // name must match this entry exactly, including case.
                BuiltinSubjectNames = new HashSet<string> { "BRARIBEX Corp." };
            }

            internal static List<TellemexClientInfo> GetRuntimeListInPlatform()
            {
                List<TellemexClientInfo> runtimeList = GetRuntimeList(RegistryView.Registry64);
                // The results are not de-duplicated. A product registered in both views appears
                // twice, with the 64-bit entry first and the same Id on each.
                runtimeList.AddRange(GetRuntimeList(RegistryView.Registry32));
                return runtimeList;
            }

            private static List<TellemexClientInfo> GetRuntimeList(RegistryView view)
            {
                List<TellemexClientInfo> result = new List<TellemexClientInfo>();
                using (RegistryKey localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    using (RegistryKey clientProductKey = localMachine.OpenSubKey("SOFTWARE\\BRARIBEX\\Tellemex\\ClientProduct"))
                    {
                        // A view without the ClientProduct key adds nothing; it is not treated as
                        // an error.
                        if (clientProductKey == null)
                        {
                            return result;
                        }
                        string[] clientProductKeySubKeyNames = clientProductKey.GetSubKeyNames();
                        foreach (string clientProductKeySubKeyName in clientProductKeySubKeyNames)
                        {
                            // A blank subkey name is skipped, so every returned Id is non-blank.
                            if (string.IsNullOrWhiteSpace(clientProductKeySubKeyName))
                            {
                                continue;
                            }
                            TellemexClientInfo tellemexClientInfo = new TellemexClientInfo
                            {
                                Id = clientProductKeySubKeyName
                            };
                            using (RegistryKey clientProductSubKey = clientProductKey.OpenSubKey(clientProductKeySubKeyName))
                            {
                                // OpenSubKey returns null if the subkey no longer exists, for
                                // example after it was removed between enumeration and open. Such
                                // an entry is skipped entirely.
                                if (clientProductSubKey == null)
                                {
                                    continue;
                                }
                                string[] clientProductSubKeyValueNames = clientProductSubKey.GetValueNames();
                                foreach (string clientProductSubKeyValueName in clientProductSubKeyValueNames)
                                {
                                    if (string.IsNullOrWhiteSpace(clientProductSubKeyValueName))
                                    {
                                        continue;
                                    }
                                    object clientProductSubKeyValue = clientProductSubKey.GetValue(clientProductSubKeyValueName);
                                    // Only the String kind is accepted for the three known values.
                                    // An ExpandString or any other kind is ignored and leaves the
                                    // property unset.
                                    RegistryValueKind clientProductSubKeyValueKind = clientProductSubKey.GetValueKind(clientProductSubKeyValueName);
                                    if ("InstallDir".Equals(clientProductSubKeyValueName) && clientProductSubKeyValueKind == RegistryValueKind.String)
                                    {
                                        string s = clientProductSubKeyValue as string;
                                        // The directory must exist at scan time. Otherwise
                                        // InstallDir stays null and the entry is dropped by the
                                        // check below.
                                        if (!string.IsNullOrWhiteSpace(s) && Directory.Exists(s))
                                        {
                                            tellemexClientInfo.InstallDir = new DirectoryInfo(s);
                                        }
                                    }
                                    else if ("LaunchPath".Equals(clientProductSubKeyValueName) && clientProductSubKeyValueKind == RegistryValueKind.String)
                                    {
                                        string s = clientProductSubKeyValue as string;
                                        if (!string.IsNullOrWhiteSpace(s) && File.Exists(s))
                                        {
                                            FileInfo fileInfo = new FileInfo(s);
                                            // A launch file that fails validation is logged and
                                            // leaves LaunchPath null, so the whole entry is
                                            // dropped.
                                            if (!IsValidClient(fileInfo))
                                            {
                                                Logger.GetInstance(typeof(TellemexClientManager.Windows)).Warn("The file " + fileInfo.Name + " is not valid", "GetRuntimeList");
                                            }
                                            else
                                            {
                                                tellemexClientInfo.LaunchPath = fileInfo;
                                            }
                                        }
                                    }
                                    else if ("Name".Equals(clientProductSubKeyValueName) && clientProductSubKeyValueKind == RegistryValueKind.String)
                                    {
                                        // Name is optional. A missing or blank Name does not stop
                                        // the entry from being returned.
                                        string s = clientProductSubKeyValue as string;
                                        if (!string.IsNullOrWhiteSpace(s))
                                        {
                                            tellemexClientInfo.Name = s;
                                        }
                                    }
                                }
                            }
                            // Both fields are required. For example, a subkey with a valid
                            // InstallDir but a LaunchPath that fails IsValidClient is left out of
                            // the result.
                            if (tellemexClientInfo.InstallDir != null && tellemexClientInfo.LaunchPath != null)
                            {
                                result.Add(tellemexClientInfo);
                            }
                        }
                    }
                }
                return result;
            }

            /// <summary>
            /// Accepts a file only when its properties report Verified and its non-blank
            /// SubjectName is one of BuiltinSubjectNames. A blank subject always fails.
            /// </summary>
            private static bool IsValidClient(FileInfo file)
            {
                FilePropertiesInfo propertiesInfo = FilePropertiesInfo.GetPropertiesInfo(file);
                if (!propertiesInfo.Verified)
                {
                    return false;
                }
                string text = propertiesInfo.SubjectName;
                return !string.IsNullOrWhiteSpace(text) && BuiltinSubjectNames.Contains(text);
            }

            private static readonly HashSet<string> BuiltinSubjectNames;
        }
    }
}
