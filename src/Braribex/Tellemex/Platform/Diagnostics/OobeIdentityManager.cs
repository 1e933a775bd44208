/*
 * Locates an installed identity service on Windows and reports its folder, executable and file
 * version. GetRuntimeList delegates to the nested Windows class. That class reads an install path
 * from the registry, checks that the folder and executable exist, and reads the version from the
 * executable's file properties. Any missing piece yields an empty list, so callers never get null
 * and get at most one entry.
 */
using Braribex.Vita.Core.Diagnostics;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Runtime;
using Braribex.Vita.Core.Util;
using System.Collections.Generic;
using System.IO;

namespace Braribex.Tellemex.Platform.Diagnostics
{
    internal class OobeIdentityManager
    {
        public class OobeIdentityInfo
        {
            public DirectoryInfo InstallPath { get; set; }
            public string InstallVersion { get; set; }
            public FileInfo ServicePath { get; set; }
        }

        /// <summary>
        /// On platforms other than Windows no lookup is made, and the result is an empty list.
        /// </summary>
        public static List<OobeIdentityInfo> GetRuntimeList()
        {
            List<OobeIdentityInfo> infoList = null;
            if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                infoList = Windows.GetRuntimeListInPlatform();
            }

            return infoList ?? new List<OobeIdentityInfo>();
        }

        internal class Windows
        {
            /// <summary>
            /// Returns null unless both the folder and Braribex.Identity.Service.exe inside it exist.
            /// </summary>
            private static FileInfo GetRuntimeExecutablePath(DirectoryInfo runtimePath)
            {
                if (runtimePath == null || !runtimePath.Exists)
                {
                    return null;
                }

                var executablePath = new FileInfo(Path.Combine(runtimePath.FullName, "Braribex.Identity.Service.exe"));
                if (!executablePath.Exists)
                {
                    return null;
                }

                return executablePath;
            }

            internal static List<OobeIdentityInfo> GetRuntimeListInPlatform()
            {
                var infoList = new List<OobeIdentityInfo>();

                // GetRuntimePath returns null on any failure, and GetRuntimeExecutablePath also
                // rejects a null folder, so one null check covers the registry, folder and file
                // cases.
                var runtimePath = GetRuntimePath();
                var identityPath = GetRuntimeExecutablePath(runtimePath);
                if (identityPath == null)
                {
                    return infoList;
                }

                var info = new OobeIdentityInfo
                {
                    InstallPath = runtimePath,
                    InstallVersion = FilePropertiesInfo.GetPropertiesInfo(identityPath).Version,
                    ServicePath = identityPath
                };

                infoList.Add(info);
                return infoList;
            }

            /// <summary>
            /// Reads the AppPath registry value and returns the folder only if it exists.
            /// </summary>
            private static DirectoryInfo GetRuntimePath()
            {
                var path = Registry.GetStringValue(
                    Registry.Hive.LocalMachine,
                    @"SOFTWARE\BraribexVive\Identity",
                    "AppPath");
                if (string.IsNullOrWhiteSpace(path))
                {
                    return null;
                }
                // Surrounding double quotes are stripped, so a value stored with quotes around it
                // becomes the bare path.
                if (path.StartsWith("\"") && path.EndsWith("\""))
                {
                    path = path.Substring(1, path.Length - 2);
                }

                // Constructing DirectoryInfo throws on malformed path text; that case is logged
                // with the raw string and treated like a missing folder.
                try
                {
                    var runtimePath = new DirectoryInfo(path);
                    if (runtimePath.Exists)
                    {
                        return runtimePath;
                    }
                }
                catch (global::System.Exception)
                {
                    Logger.GetInstance(typeof(Windows)).Error(
                        "Can not get runtime path. original path string: " + path,
                        "GetRuntimePath");
                }

                return null;
            }
        }
    }
}
