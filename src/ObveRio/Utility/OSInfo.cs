using System;

namespace ObveRio.Utility
{
    /// <summary>
    /// The running Windows: its marketing name by version number, edition, service pack and
    /// bitness.
    /// </summary>
    public static class OSInfo
    {
        public static string Name
        {
            get
            {
                Version version = Environment.OSVersion.Version;
                switch (version.Major + "." + version.Minor)
                {
                    case "6.1":
                        return "Windows 7";
                    case "6.2":
                        return "Windows 8";
                    case "6.3":
                        return "Windows 8.1";
                    case "10.0":
                        return "Windows 10";
                    default:
                        return "Windows";
                }
            }
        }

        /// <summary>
        /// The EditionID registry value, e.g. "Professional"; null when it cannot be read.
        /// </summary>
        public static string Edition
        {
            get { return Utilities.getRegistryValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID"); }
        }

        public static string ServicePack
        {
            get { return Environment.OSVersion.ServicePack; }
        }

        public static string VersionString
        {
            get { return Environment.OSVersion.Version.ToString(); }
        }

        public static string Bits
        {
            get { return Environment.Is64BitOperatingSystem ? "64" : "32"; }
        }
    }
}
