using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Braribex.Vita.Core.Runtime
{
    /// <summary>
    /// Facts about the operating system and the machine.
    /// </summary>
    public static class Platform
    {
        public enum OsArch
        {
            Unknown,
            Bit32,
            Bit64
        }

        private static readonly Lazy<string> MachineId = new Lazy<string>(DoGetMachineId);

        public static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        public static OsArch DetectOsArch()
        {
            return Environment.Is64BitOperatingSystem ? OsArch.Bit64 : OsArch.Bit32;
        }

        /// <summary>
        /// A stable id of this machine: the Windows machine GUID, else the systemd/dbus machine id,
        /// else the machine name.
        /// </summary>
        public static string GetMachineId()
        {
            return MachineId.Value;
        }

        public static string GetMachineName()
        {
            return Environment.MachineName;
        }

        /// <summary>
        /// Loads a native library from a path relative to the application folder.
        /// </summary>
        public static bool LoadNativeLib(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }
            return NativeLibrary.TryLoad(Path.Combine(AppContext.BaseDirectory, path), out _);
        }

        private static string DoGetMachineId()
        {
            if (IsWindows)
            {
                try
                {
                    using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                               .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        var guid = key?.GetValue("MachineGuid") as string;
                        if (!string.IsNullOrWhiteSpace(guid))
                        {
                            return guid;
                        }
                    }
                }
                catch (Exception)
                {
                    // Falls back to the machine name below.
                }
            }
            foreach (var file in new[] {"/etc/machine-id", "/var/lib/dbus/machine-id"})
            {
                try
                {
                    var id = File.Exists(file) ? File.ReadAllText(file).Trim() : null;
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        return id;
                    }
                }
                catch (Exception)
                {
                    // Tries the next source.
                }
            }
            return Environment.MachineName;
        }
    }
}
