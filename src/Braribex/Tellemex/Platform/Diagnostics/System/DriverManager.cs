/*
 * Reports installed kernel drivers as DriverInfo records, and only one hard-coded driver name is
 * probed. Off Windows, GetInstalledDriverList returns an empty list. On Windows,
 * GetInstalledDriver first looks for the driver's .sys file under the Windows drivers directory
 * and gives up if it is missing. When the file exists, it reads the file version and looks up the
 * driver's state in the device service list. ConvertFromWindows maps service states onto
 * DriverStatus and falls back to Unknown, with a logged error, for anything it cannot map.
 */
namespace Braribex.Tellemex.Platform.Diagnostics.System
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Diagnostics;
    using global::System.IO;
    using global::System.ServiceProcess;
    using Braribex.Vita.Core.Log;
    using Braribex.Vita.Core.Runtime;

    internal class DriverManager
    {
        /// <summary>
        /// Never returns null: callers get an empty list both off Windows and when the driver is
        /// not installed.
        /// </summary>
        public static List<DriverInfo> GetInstalledDriverList()
        {
            return Platform.IsWindows ? Windows.GetInstalledDriverListInPlatform() : new List<DriverInfo>();
        }

        public class DriverInfo
        {
            public FileInfo InstallPath
            {
                get;
                set;
            }

            public string InstallVersion
            {
                get;
                set;
            }

            public string Name
            {
                get;
                set;
            }

            /// <summary>
            /// NotAvailable means no device service with exactly this name was found, while Unknown
            /// means a state was found but could not be mapped.
            /// </summary>
            public DriverStatus Status
            {
                get;
                set;
            }
        }

        internal class Windows
        {
            internal static List<DriverInfo> GetInstalledDriverListInPlatform()
            {
                var list = new List<DriverInfo>();
                {
                    // A driver is reported only if its .sys file exists, so a registered service
                    // with no file on disk is left out of the list.
                    var driverInfo = GetInstalledDriver("dokan1");
                    if (driverInfo != null)
                    {
                        list.Add(driverInfo);
                    }
                }
                return list;
            }

            private static DriverStatus ConvertFromWindows(ServiceControllerStatus currentState)
            {
                if (currentState == ServiceControllerStatus.ContinuePending)
                {
                    return DriverStatus.ContinuePending;
                }
                if (currentState == ServiceControllerStatus.Paused)
                {
                    return DriverStatus.Paused;
                }
                if (currentState == ServiceControllerStatus.PausePending)
                {
                    return DriverStatus.PausePending;
                }
                if (currentState == ServiceControllerStatus.Running)
                {
                    return DriverStatus.Running;
                }
                if (currentState == ServiceControllerStatus.StartPending)
                {
                    return DriverStatus.StartPending;
                }
                if (currentState == ServiceControllerStatus.Stopped)
                {
                    return DriverStatus.Stopped;
                }
                if (currentState == ServiceControllerStatus.StopPending)
                {
                    return DriverStatus.StopPending;
                }

                // Reached for any value outside the seven handled states; the state is logged and
                // the caller still gets a usable value instead of an exception.
                Logger
                    .GetInstance(typeof(Windows))
                    .Error(
                        "Can not convert Windows service current state " + currentState + ". Use Unknown as fallback state",
                        "ConvertFromWindows");
                return DriverStatus.Unknown;
            }

            private static DriverInfo GetInstalledDriver(string driverName)
            {
                // The file check comes first so the version read below always gets an existing
                // path, since FileVersionInfo.GetVersionInfo throws for a missing file.
                var driverLocation = GetDriverFilePath(driverName);
                if (driverLocation == null)
                {
                    return null;
                }

                return new DriverInfo
                {
                    InstallPath = driverLocation,
                    InstallVersion = FileVersionInfo.GetVersionInfo(driverLocation.ToString()).FileVersion,
                    Name = driverName,
                    Status = GetDriverStatus(driverName)
                };
            }

            private static FileInfo GetDriverFilePath(string driverName)
            {
                if (string.IsNullOrWhiteSpace(driverName))
                {
                    return null;
                }

                const string suffix = ".sys";
                const string windir = "%windir%\\";
                
                // For a driver name "x" this yields, after %windir% is expanded, a path such as
                // C:\Windows\System32\drivers\x.sys.
                var driverFilePath = Environment.ExpandEnvironmentVariables(windir + "System32\\drivers\\") + driverName + suffix;

                if (!File.Exists(driverFilePath))
                {
                    // Sysnative is the alias through which a 32-bit process on 64-bit Windows
                    // reaches the real System32 when file-system redirection would otherwise send
                    // it to the 32-bit directory.
                    driverFilePath = Environment.ExpandEnvironmentVariables(windir + "Sysnative\\drivers\\") + driverName + suffix;
                }

                // Checked again because the Sysnative path does not exist everywhere, for example
                // in a 64-bit process; null then means neither location holds the file.
                if (File.Exists(driverFilePath))
                {
                    return new FileInfo(driverFilePath);
                }

                return null;
            }

            private static DriverStatus GetDriverStatus(string driverName)
            {
                if (string.IsNullOrWhiteSpace(driverName))
                {
                    return DriverStatus.NotAvailable;
                }

                // The name comparison is exact and case-sensitive, and the first matching device
                // service decides the status.
                foreach (var serviceController in ServiceController.GetDevices())
                {
                    if (!driverName.Equals(serviceController.ServiceName))
                    {
                        continue;
                    }

                    return ConvertFromWindows(serviceController.Status);
                }

                // Also returned when the .sys file exists but no driver service is registered
                // under that name.
                return DriverStatus.NotAvailable;
            }
        }

        /// <summary>
        /// A driver status.
        /// </summary>
        public enum DriverStatus
        {
            /// <summary>
            /// A unknown status.
            /// </summary>
            Unknown,
            
            /// <summary>
            /// A not available status.
            /// </summary>
            NotAvailable,

            /// <summary>
            /// A stopped status.
            /// </summary>
            Stopped,

            /// <summary>
            /// A start-pending status.
            /// </summary>
            StartPending,

            /// <summary>
            /// A stop-pending status.
            /// </summary>
            StopPending,

            /// <summary>
            /// A running status.
            /// </summary>
            Running,

            /// <summary>
            /// A continue-pending status.
            /// </summary>
            ContinuePending,

            /// <summary>
            /// A pause-pending status.
            /// </summary>
            PausePending,

            /// <summary>
            /// A paused status.
            /// </summary>
            Paused
        }
    }
}
