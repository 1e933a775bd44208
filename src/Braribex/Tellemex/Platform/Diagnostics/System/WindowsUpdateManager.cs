/*
 * Lists installed Windows patches in two ways and installs .msu update packages. CheckHotfixes
 * queries WMI's Win32_QuickFixEngineering, but only after ServiceManager confirms the winmgmt
 * service. CheckUpdates drives a COM object created from a CLSID through late-bound InvokeMember
 * calls, and runs only if IsServiceEnabled, using a second COM object, returns true. Both checks
 * log any failure and return whatever list they built so far, never null. Install runs wusa.exe
 * quietly with no reboot, waits for it to finish and maps its exit code onto InstallStatus.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Runtime;

namespace Braribex.Tellemex.Platform.Diagnostics.System
{
    internal static class WindowsUpdateManager
    {
        /// <summary>
        /// Returns an empty list without querying when the winmgmt check fails; an exception
        /// part-way through keeps the entries already added.
        /// </summary>
        public static List<WindowsHotfixInfo> CheckHotfixes()
        {
            var list = new List<WindowsHotfixInfo>();
            if (!IsWmiServiceEnabled())
            {
                return list;
            }
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_QuickFixEngineering"))
                {
                    using (var results = searcher.Get())
                    {
                        foreach (var result in results)
                        {
                            var managementObject = result as ManagementObject;
                            if (managementObject == null)
                            {
                                continue;
                            }

                            var hotfixId = (string)managementObject.GetPropertyValue("HotFixID");
                            var description = (string)managementObject.GetPropertyValue("Description");
                            managementObject.Dispose();
                            // Entries without a HotFixID are skipped. With HotFixID "X" and
                            // Description "D" the stored text is "D (X)", and a null Description
                            // gives " (X)" because concatenation treats null as empty.
                            if (!string.IsNullOrWhiteSpace(hotfixId))
                            {
                                list.Add(new WindowsHotfixInfo
                                {
                                    Description = description + " (" + hotfixId + ")",
                                    HotfixId = hotfixId
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(WindowsUpdateManager)).Error("Can not detect installed hotfixes", e, "CheckHotfixes");
            }
            return list;
        }

        public static List<WindowsUpdateInfo> CheckUpdates()
        {
            var list = new List<WindowsUpdateInfo>();
            if (!IsServiceEnabled())
            {
                return list;
            }
            // Declared outside the try so the finally can release the COM object on every exit
            // path, including the early returns.
            object windowsUpdate = null;
            try
            {
                var clsId = new Guid("4CB43D7F-7EEE-4906-8698-60DA1C38F2FE");
                var type = Type.GetTypeFromCLSID(clsId);
                if (type == null)
                {
                    Logger.GetInstance(typeof(WindowsUpdateManager)).Error("Can not find type class from system with CLSID: " + clsId, "CheckUpdates");
                    return list;
                }

                windowsUpdate = Activator.CreateInstance(type);

                var updateSearcher = type.InvokeMember("CreateUpdateSearcher", BindingFlags.InvokeMethod, null, windowsUpdate, null);
                if (updateSearcher == null)
                {
                    return list;
                }

                var updateSearcherType = updateSearcher.GetType();
                updateSearcherType.InvokeMember("Online", BindingFlags.SetProperty, null, updateSearcher, new object[] { false });
                // The criteria string limits the search to installed updates of type Software.
                var searchResult = updateSearcherType.InvokeMember("Search", BindingFlags.InvokeMethod, null, updateSearcher, new object[] { "IsInstalled=1 and Type='Software'" });
                var searchResultType = searchResult.GetType();

                var updates = searchResultType.InvokeMember("Updates", BindingFlags.GetProperty, null, searchResult, null);
                // Late-bound results are type-checked rather than cast, so an unexpected shape
                // returns the list built so far instead of throwing.
                if (!(updates is IEnumerable))
                {
                    return list;
                }

                foreach (var update in updates as IEnumerable)
                {
                    if (update == null)
                    {
                        continue;
                    }

                    var title = update.GetType().InvokeMember("Title", BindingFlags.GetProperty, null, update, null);
                    // Updates whose Title is not a string are skipped.
                    if (!(title is string))
                    {
                        continue;
                    }

                    var windowsUpdateInfo = new WindowsUpdateInfo
                    {
                        Title = title as string
                    };

                    var kbArticleIds = searchResultType.InvokeMember("KBArticleIDs", BindingFlags.GetProperty, null, update, null);
                    if (!(kbArticleIds is IEnumerable))
                    {
                        // An update whose KB ids are not enumerable is skipped, and one with zero
                        // ids is not added either, so every returned entry carries at least one
                        // KbArticleId.
                        continue;
                    }

                    foreach (var kbArticleId in kbArticleIds as IEnumerable)
                    {
                        windowsUpdateInfo.KbArticleIds.Add(kbArticleId.ToString());
                    }

                    if (windowsUpdateInfo.KbArticleIds.Count > 0)
                    {
                        list.Add(windowsUpdateInfo);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(WindowsUpdateManager)).Error("Can not detect installed patches", e, "CheckUpdates");
            }
            finally
            {
                if (windowsUpdate != null)
                {
                    // FinalReleaseComObject drops all runtime callable wrapper references to the
                    // object at once, instead of waiting for garbage collection.
                    Marshal.FinalReleaseComObject(windowsUpdate);
                }
            }

            return list;
        }

        public static InstallStatus Install(FileInfo fileInfo)
        {
            // Only existing files whose name ends in .msu are accepted; the comparison is
            // case-sensitive, so a name ending in .MSU gives NotFound.
            if (fileInfo == null || !fileInfo.Exists || !fileInfo.Name.EndsWith(".msu"))
            {
                return InstallStatus.NotFound;
            }

            var wusaFileInfo = new FileInfo("C:\\Windows\\system32\\wusa.exe");
            if (!wusaFileInfo.Exists)
            {
                return InstallStatus.SystemBroken;
            }

            var startInfo = new ProcessStartInfo();
            // The package path is quoted so a path with spaces stays one argument. /quiet
            // suppresses the installer UI and /norestart stops wusa from rebooting, so the caller
            // learns of a pending reboot via RebootRequired.
            startInfo.Arguments = "\"" + fileInfo.FullName + "\" /quiet /norestart";
            startInfo.CreateNoWindow = true;
            startInfo.FileName = wusaFileInfo.FullName;
            using (var process = Process.Start(startInfo))
            {
                if (process == null)
                {
                    return InstallStatus.InstallFailed;
                }

                // Blocks without a timeout until the installer exits.
                process.WaitForExit();

                const int exitCodeSuccess = 0;
                const int exitCodeRebootRequired = 3010;
                const int exitCodeAlreadyInstalled = 2359302;
                const int exitCodeNotApplicable = -2145124329;

                var exitCode = process.ExitCode;
                // Four exit codes map to distinct statuses, for example 3010 gives RebootRequired.
                // Any other code, including real failures, is logged and falls through to Unknown.
                switch (exitCode)
                {
                    case exitCodeSuccess:
                        return InstallStatus.Success;
                    case exitCodeRebootRequired:
                        return InstallStatus.RebootRequired;
                    case exitCodeAlreadyInstalled:
                        return InstallStatus.AlreadyInstalled;
                    case exitCodeNotApplicable:
                        return InstallStatus.NotApplicable;
                    default:
                        Logger.GetInstance(typeof(WindowsUpdateManager)).Error("Unexpected exit code: " + exitCode, "Install");
                        break;
                }
            }

            return InstallStatus.Unknown;
        }

        private static bool IsServiceEnabled()
        {
            object systemInfo = null;
            try
            {
                var clsId = new Guid("BFE18E9C-6D87-4450-B37C-E02F0B373803");
                var type = Type.GetTypeFromCLSID(clsId);
                if (type == null)
                {
                    Logger.GetInstance(typeof(WindowsUpdateManager)).Error("Can not find type class from system with CLSID: " + clsId, "IsServiceEnabled");
                    return false;
                }

                systemInfo = Activator.CreateInstance(type);
                // The late-bound property is unboxed to bool, so a non-bool value throws and ends
                // in the catch. Like a missing CLSID type, that gives false, which makes
                // CheckUpdates return an empty list.
                var result = (bool)type.InvokeMember("ServiceEnabled", BindingFlags.GetProperty, null, systemInfo, null);
                return result;
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(WindowsUpdateManager)).Error("Can not detect if service is enabled", e, "IsServiceEnabled");
            }
            finally
            {
                if (systemInfo != null)
                {
                    Marshal.FinalReleaseComObject(systemInfo);
                }
            }

            return false;
        }

        private static bool IsWmiServiceEnabled()
        {
            return ServiceManager.CheckIfExists("winmgmt");
        }

        public class WindowsHotfixInfo
        {
            public string Description
            {
                get;
                set;
            }

            public string HotfixId
            {
                get;
                set;
            }
        }

        public class WindowsUpdateInfo
        {
            /// <summary>
            /// Get-only and initialised to an empty list, so it is never null and callers add ids
            /// to it rather than replacing it.
            /// </summary>
            public List<string> KbArticleIds
            {
                get;
            } = new List<string>();

            public string Title
            {
                get;
                set;
            }
        }

        /// <summary>
        /// NotFound covers both a missing file and a name without .msu, SystemBroken means wusa.exe
        /// is absent at its fixed path, and InstallFailed means Process.Start returned no process.
        /// </summary>
        public enum InstallStatus
        {
            Unknown,
            Success,
            NotFound,
            InstallFailed,
            AlreadyInstalled,
            RebootRequired,
            SystemBroken,
            NotApplicable
        }
    }
}
