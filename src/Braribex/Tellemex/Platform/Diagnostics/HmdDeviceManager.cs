/*
 * Lists head-mounted displays found among the HID devices that UsbManager reports. Each known
 * vendor and product ID pair becomes a DeviceType, which is then given a display name and a
 * manufacturer name. A static constructor fills four lookup tables once, and
 * GetConnectedDeviceList reads them for every device it keeps. Some types are refined after the
 * table lookup: a feature report read from one HID device selects the eye-tracking variant, the
 * product string selects ValveIndex, and WindowsMixedReality entries take their names from the
 * registry and may be remapped to a SamsungOdyssey type. Separate product ID probes for the two
 * SamsungOdyssey types are compared with that registry result, and any mismatch is logged.
 */
using Braribex.Vita.Core.IO;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Util;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Braribex.Tellemex.Platform.Diagnostics
{
    /// <summary>
    /// Holds only static members, and the static constructor must finish filling the tables before
    /// any public method reads them.
    /// </summary>
    internal class HmdDeviceManager
    {
        /// <summary>
        /// The shown code assigns types from three sources: UniqueIdWithDeviceType, the
        /// eye-tracking and product-string checks, and the Windows Mixed Reality name table. The
        /// two Vive Focus members have no entry in the display or manufacturer tables, so the name
        /// helpers return the default strings for them.
        /// </summary>
        public enum DeviceType
        {
            Unknown,
            BraribexVive,
            BraribexVivePro,
            Pimax4K,
            OculusRift,
            BraribexViveProEye,
            WindowsMixedReality,
            OculusRiftS,
            BraribexViveCosmos,
            SamsungOdyssey,
            SamsungOdysseyPlus,
            ValveIndex,
            [Description("Vive Focus")]
            BraribexViveFocus,
            [Description("Vive Focus Plus")]
            BraribexViveFocusPlus,
        }

        /// <summary>
        /// Maps raw feature report bytes onto fields in declaration order. Pack = 1 removes
        /// padding, so the size is 4 header bytes, 12 for the three version arrays, 3 version
        /// bytes, 3 reserved, 2, 16, 6, 8 and 8, for a total of 62. GetObjectFromBytes rejects any
        /// shorter buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct ViveProFeatureReport
        {
            public byte ReportId;
            public ushort PacketId;
            public byte Reserved0;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] EdidInformation;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] IapVersion;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] AppVersion;
            public byte FpgaVersion;
            public byte AudioVersion;
            public byte ImageBridgeVersion;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public byte[] Reserved1;
            /// <summary>
            /// With this packing the field sits at byte offset 22, and IsEyeTrackingDeviceConnected
            /// treats only the value 1 as support.
            /// </summary>
            public byte EyeTrackingSupported;
            public byte LpType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] ProximityInformation;
            public byte MinIpd;
            public byte MaxIpd;
            public byte MinAudioVolume;
            public byte MaxAudioVolume;
            public byte MinLcmBrightness;
            public byte MaxLcmBrightness;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] ReleaseVersion;
            public byte AudioVolume;
            public byte LcmBrightness;
            public byte LcmStatus;
            public byte CableStatus;
            public byte PollingReport;
            public byte AudioPwrLimit;
            public byte WorkState;
            public byte HwRevision;
        }

        /// <summary>
        /// Returned by the name helpers for any type that has no table entry.
        /// </summary>
        private const string DefaultDisplayName = "Unknown Device";
        private const string DefaultManufacturerName = "Unknown Manufacturer";

        /// <summary>
        /// Device keys below this path are named like the IDs GetUniqueId builds, plus an interface
        /// suffix, and each holds one subkey per device instance.
        /// </summary>
        private const string SystemUsbKeyPath = "SYSTEM\\CurrentControlSet\\Enum\\USB";
        private const string ValueNameContainerId = "ContainerID";
        private const string ValueNameFriendlyName = "FriendlyName";
        private const string ValueNameMfg = "Mfg";
        private const string ValueNameParentIdPrefix = "ParentIdPrefix";
        
        /// <summary>
        /// These are the HID and USB interfaces of the same device, and the registry lookup links
        /// them through their shared container ID.
        /// </summary>
        private const string WmrDeviceIdHid = "VID_045E&PID_0659&MI_02";
        private const string WmrDeviceIdUsb = "VID_045E&PID_0659&MI_04";
        
        /// <summary>
        /// Keyed by GetUniqueId(vid, pid) without a serial number, so every unit of one model maps
        /// to the same type.
        /// </summary>
        private static readonly Dictionary<string, DeviceType> UniqueIdWithDeviceType;
        private static readonly Dictionary<DeviceType, string> DeviceTypeWithDisplayName;
        private static readonly Dictionary<DeviceType, string> DeviceTypeWithManufacturerName;
        /// <summary>
        /// Keyed by the exact registry friendly name, and a match replaces the generic
        /// WindowsMixedReality type.
        /// </summary>
        private static readonly Dictionary<string, DeviceType> WindowsMixedRealityDisplayNameWithDeviceType;

        /// <summary>
        /// One entry of GetConnectedDeviceList, whose string properties start empty rather than
        /// null.
        /// </summary>
        public class HmdDeviceInfo
        {
            public string DisplayName { get; set; } = string.Empty;
            public string ManufacturerName { get; set; } = string.Empty;
            public string ProductId { get; set; } = string.Empty;
            public string SerialNumber { get; set; } = string.Empty;
            public DeviceType Type { get; set; }
            public string VendorId { get; set; } = string.Empty;
        }

        /// <summary>
        /// The tables are created before InitSupportedHmdDevices calls Add on them. An exception
        /// thrown there, such as one from a duplicate key, would make the whole type unusable.
        /// </summary>
        static HmdDeviceManager()
        {
            UniqueIdWithDeviceType = new Dictionary<string, DeviceType>();
            DeviceTypeWithDisplayName = new Dictionary<DeviceType, string>();
            DeviceTypeWithManufacturerName = new Dictionary<DeviceType, string>();
            WindowsMixedRealityDisplayNameWithDeviceType = new Dictionary<string, DeviceType>();
            InitSupportedHmdDevices();
        }

        /// <summary>
        /// Finds a friendly name (Key) and manufacturer (Value) in the registry. It takes the third
        /// '#'-separated segment of the HID path as a parent ID, finds the HID-interface instance
        /// whose ParentIdPrefix begins it, and reads that instance's container ID. It then looks
        /// for a USB-interface instance with the same container ID that has both names. Any earlier
        /// failure returns an empty pair, which the caller ignores; if only that last search fails,
        /// the generic pair is returned.
        /// </summary>
        private static KeyValuePair<string, string> CheckWindowsMixedRealityPropertyPair(string devicePath)
        {
            if (string.IsNullOrWhiteSpace(devicePath))
            {
                return new KeyValuePair<string, string>(string.Empty, string.Empty);
            }
            // Empty entries are dropped, so "a##b#c" splits into "a", "b", "c" and the parent ID
            // is "c"; a path with fewer than three segments holds no parent ID.
            var pathSegments = devicePath.Split(new[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
            if (pathSegments.Length < 3)
            {
                Logger.GetInstance(typeof(HmdDeviceManager)).Error(
                      "Can not parse device path: " + devicePath,
                      "CheckWindowsMixedRealityPropertyPair");
                return new KeyValuePair<string, string>(string.Empty, string.Empty);
            }

            var parentId = pathSegments[2];
            if (string.IsNullOrWhiteSpace(parentId))
            {
                Logger.GetInstance(typeof(HmdDeviceManager)).Error(
                      "Can not parse parent id on device path: " + devicePath,
                      "CheckWindowsMixedRealityPropertyPair");
                return new KeyValuePair<string, string>(string.Empty, string.Empty);
            }

            // Reads the local machine hive in the default view, and every key opened below is
            // disposed by its using block.
            using (var usbKey = Microsoft.Win32.RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            {
                string subUsbDeviceIdKeyPath = SystemUsbKeyPath + "\\" + WmrDeviceIdHid;
                string containerId = string.Empty;
                // If the HID-interface device key is absent, the search ends with an empty pair
                // and nothing is logged.
                using (var deviceIdKeyHid = usbKey.OpenSubKey(subUsbDeviceIdKeyPath, RegistryKeyPermissionCheck.ReadSubTree))
                {
                    if (deviceIdKeyHid == null)
                    {
                        return new KeyValuePair<string, string>(string.Empty, string.Empty);
                    }

                    var keyNames = deviceIdKeyHid.GetSubKeyNames();
                    foreach (var keyName in keyNames)
                    {
                        if (string.IsNullOrWhiteSpace(keyName))
                        {
                            continue;
                        }

                        using (var instanceIdKeyHid = deviceIdKeyHid.OpenSubKey(keyName))
                        {
                            if (instanceIdKeyHid == null)
                            {
                                continue;
                            }

                            var parentIdPrefix = instanceIdKeyHid.GetValue(ValueNameParentIdPrefix) as string;
                            if (string.IsNullOrWhiteSpace(parentIdPrefix))
                            {
                                continue;
                            }

                            // Matches when the parent ID begins with this instance's prefix; for
                            // example, the prefix "p1" matches the parent ID "p1&0000".
                            if (!parentId.StartsWith(parentIdPrefix))
                            {
                                continue;
                            }

                            // The loop does not stop here, so when several instances match, the
                            // one enumerated last sets the container ID. A matching instance
                            // without a string ContainerID sets it to null, which the check below
                            // treats as missing.
                            containerId = instanceIdKeyHid.GetValue(ValueNameContainerId) as string;
                        }
                    }
                }

                if (string.IsNullOrWhiteSpace(containerId))
                {
                    Logger.GetInstance(typeof(HmdDeviceManager)).Error(
                        "Can not parse container id",
                        "CheckWindowsMixedRealityPropertyPair");
                    return new KeyValuePair<string, string>(string.Empty, string.Empty);
                }
                
                // In the second phase, the code searches the sibling USB-interface key for the
                // instance that shares the container ID found above.
                subUsbDeviceIdKeyPath = SystemUsbKeyPath + "\\" + WmrDeviceIdUsb;
                using (var deviceIdKeyUsb = usbKey.OpenSubKey(subUsbDeviceIdKeyPath, RegistryKeyPermissionCheck.ReadSubTree))
                {
                    if (deviceIdKeyUsb == null)
                    {
                        return new KeyValuePair<string, string>(string.Empty, string.Empty);
                    }

                    var keyNames = deviceIdKeyUsb.GetSubKeyNames();
                    foreach (var keyName in keyNames)
                    {
                        if (string.IsNullOrWhiteSpace(keyName))
                        {
                            continue;
                        }

                        using (var instanceIdKeyUsb = deviceIdKeyUsb.OpenSubKey(keyName))
                        {
                            if (instanceIdKeyUsb == null)
                            {
                                continue;
                            }

                            // Equals returns false for null, so instances without a ContainerID
                            // string are skipped.
                            if (!containerId.Equals(instanceIdKeyUsb.GetValue(ValueNameContainerId) as string))
                            {
                                continue;
                            }

                            var friendlyName = instanceIdKeyUsb.GetValue(ValueNameFriendlyName) as string;
                            var mfg = instanceIdKeyUsb.GetValue(ValueNameMfg) as string;
                            // An instance missing either name is passed over, and the search
                            // continues with the next instance.
                            if (!string.IsNullOrWhiteSpace(friendlyName) && !string.IsNullOrWhiteSpace(mfg))
                            {
                                return new KeyValuePair<string, string>(friendlyName, mfg);
                            }
                        }
                    }
                }
            }
            // Reached when both keys exist and a container ID was found, but no USB instance
            // supplied both names. Unlike the empty failure pairs, this pair does reach the
            // caller's fields, though its values equal the table entries for WindowsMixedReality.
            return new KeyValuePair<string, string>("Windows Mixed Reality", "Microsoft");

        }

        /// <summary>
        /// Fills the tables once. Dictionary.Add throws on a repeated key, so each ID or type may
        /// appear only once per table.
        /// </summary>
        private static void InitSupportedHmdDevices()
        {
            // GetUniqueId upper-cases both IDs, so lookups match whatever letter case UsbManager
            // reports.
            UniqueIdWithDeviceType.Add(GetUniqueId("28DE", "2000"), DeviceType.BraribexVive);
            UniqueIdWithDeviceType.Add(GetUniqueId("0BB4", "0313"), DeviceType.BraribexViveCosmos);
            UniqueIdWithDeviceType.Add(GetUniqueId("28DE", "2300"), DeviceType.BraribexVivePro);
            UniqueIdWithDeviceType.Add(GetUniqueId("2833", "0031"), DeviceType.OculusRift);
            UniqueIdWithDeviceType.Add(GetUniqueId("2833", "0051"), DeviceType.OculusRiftS);
            UniqueIdWithDeviceType.Add(GetUniqueId("0483", "0021"), DeviceType.Pimax4K);
            UniqueIdWithDeviceType.Add(GetUniqueId("045E", "0659"), DeviceType.WindowsMixedReality);

            DeviceTypeWithDisplayName.Add(DeviceType.BraribexVive, "BRARIBEX VIVE");
            DeviceTypeWithDisplayName.Add(DeviceType.BraribexViveCosmos, "BRARIBEX VIVE Cosmos");
            DeviceTypeWithDisplayName.Add(DeviceType.BraribexVivePro, "BRARIBEX VIVE Pro");
            DeviceTypeWithDisplayName.Add(DeviceType.BraribexViveProEye, "BRARIBEX VIVE Pro Eye");
            DeviceTypeWithDisplayName.Add(DeviceType.OculusRift, "Oculus Rift");
            DeviceTypeWithDisplayName.Add(DeviceType.OculusRiftS, "Oculus Rift S");
            DeviceTypeWithDisplayName.Add(DeviceType.Pimax4K, "Pimax 4K");
            DeviceTypeWithDisplayName.Add(DeviceType.ValveIndex, "Valve Index");
            DeviceTypeWithDisplayName.Add(DeviceType.WindowsMixedReality, "Windows Mixed Reality");
            DeviceTypeWithDisplayName.Add(DeviceType.SamsungOdyssey, "Samsung Odyssey");
            DeviceTypeWithDisplayName.Add(DeviceType.SamsungOdysseyPlus, "Samsung Odyssey+");

            DeviceTypeWithManufacturerName.Add(DeviceType.BraribexVive, "BRARIBEX");
            DeviceTypeWithManufacturerName.Add(DeviceType.BraribexViveCosmos, "BRARIBEX");
            DeviceTypeWithManufacturerName.Add(DeviceType.BraribexVivePro, "BRARIBEX");
            DeviceTypeWithManufacturerName.Add(DeviceType.BraribexViveProEye, "BRARIBEX");
            DeviceTypeWithManufacturerName.Add(DeviceType.OculusRift, "Oculus");
            DeviceTypeWithManufacturerName.Add(DeviceType.OculusRiftS, "Oculus");
            DeviceTypeWithManufacturerName.Add(DeviceType.Pimax4K, "Pimax");
            DeviceTypeWithManufacturerName.Add(DeviceType.SamsungOdyssey, "Samsung");
            DeviceTypeWithManufacturerName.Add(DeviceType.SamsungOdysseyPlus, "Samsung");
            DeviceTypeWithManufacturerName.Add(DeviceType.ValveIndex, "Valve");
            DeviceTypeWithManufacturerName.Add(DeviceType.WindowsMixedReality, "Microsoft");

            // Only these two friendly names refine a WindowsMixedReality entry; any other name
            // keeps that type along with the registry names.
            WindowsMixedRealityDisplayNameWithDeviceType.Add("Samsung Windows Mixed Reality 800ZAA", DeviceType.SamsungOdyssey);
            WindowsMixedRealityDisplayNameWithDeviceType.Add("Samsung Windows Mixed Reality 800ZBA", DeviceType.SamsungOdysseyPlus);
        }

        /// <summary>
        /// Builds the table key: ("28de", "2000") gives "VID_28DE&amp;PID_2000", and a null part
        /// contributes nothing, so (null, "2000") gives "VID_&amp;PID_2000".
        /// </summary>
        private static string GetUniqueId(string vid, string pid)
        {
            return "VID_" + vid?.ToUpper() + "&PID_" + pid?.ToUpper();
        }

        /// <summary>
        /// Appends the serial unchanged and without upper-casing, so ("28DE", "2000", "A1") gives
        /// "VID_28DE&amp;PID_2000&amp;SN_A1". Only GetConnectedDeviceList uses this form, to drop
        /// repeated entries.
        /// </summary>
        private static string GetUniqueId(string vid, string pid, string sn)
        {
            return GetUniqueId(vid, pid) + "&SN_" + sn;
        }
        /// <summary>
        /// Builds the list from one snapshot of HID devices and keeps UsbManager's order. Each
        /// device is deduplicated by vendor, product and serial, then looked up by vendor and
        /// product. A BraribexVivePro entry may then become BraribexViveProEye or ValveIndex, and a
        /// WindowsMixedReality entry takes registry names and may become a SamsungOdyssey type.
        /// Devices that are not in the table are logged at debug level and left out.
        /// </summary>
        public static List<HmdDeviceInfo> GetConnectedDeviceList()
        {
            var deviceList = new List<HmdDeviceInfo>();
            var uniqueIdHashSet = new HashSet<string>();

            var hidDeviceList = UsbManager.GetHidDevices();
            // These probes scan the whole list before the loop, so their results apply to every
            // device regardless of its position.
            var isEyeTrackingSupported = IsEyeTrackingDeviceConnected(hidDeviceList);
            var isSamsungOdysseyConnected = IsSamsungOdysseyConnected(hidDeviceList);
            var isSamsungOdysseyConnectedInWmr = false;
            var isSamsungOdysseyPlusConnected = IsSamsungOdysseyPlusConnected(hidDeviceList);
            var isSamsungOdysseyPlusConnectedInWmr = false;
            foreach (var device in hidDeviceList)
            {
                var vendorId = device.VendorId;
                var productId = device.ProductId;
                var serialNumber = device.SerialNumber;
                // Entries that repeat an earlier vendor, product and serial triple are skipped, so
                // each unit is listed once even if UsbManager reports it more than once.
                var uniqueId = GetUniqueId(vendorId, productId, serialNumber);
                if (uniqueIdHashSet.Contains(uniqueId))
                {
                    continue;
                }

                uniqueIdHashSet.Add(uniqueId);
                var uniqueIdWithoutSn = GetUniqueId(vendorId, productId);
                // The serial is left out of this key, so any unit of a listed model is accepted.
                if (!UniqueIdWithDeviceType.ContainsKey(uniqueIdWithoutSn))
                {
                    Logger.GetInstance(typeof(HmdDeviceManager)).Debug(
                        $"{uniqueIdWithoutSn}, SN: \"{serialNumber}\" is not in supported list.",
                        "GetConnectedDeviceList");
                    continue;
                }
                var deviceInfo = new HmdDeviceInfo
                {
                    Type = UniqueIdWithDeviceType[uniqueIdWithoutSn],
                    VendorId = vendorId,
                    ProductId = productId,
                    SerialNumber = serialNumber
                };

                // The eye-tracking flag comes from a different vendor and product pair, not from
                // this device. Any BraribexVivePro entry therefore becomes BraribexViveProEye
                // whenever such a device reports support.
                if (deviceInfo.Type == DeviceType.BraribexVivePro)
                {
                    if (isEyeTrackingSupported)
                    {
                        deviceInfo.Type = DeviceType.BraribexViveProEye;
                    }
                    // This check runs after the eye-tracking step, so the product string "Index
                    // HMD" wins and yields ValveIndex. Calling Equals on the literal keeps a null
                    // Product from throwing.
                    if ("Index HMD".Equals(device.Product))
                    {
                        deviceInfo.Type = DeviceType.ValveIndex;
                    }
                }
                deviceInfo.DisplayName = ToSupportedDisplayName(deviceInfo.Type);
                deviceInfo.ManufacturerName = ToSupportedManufacturerName(deviceInfo.Type);
                // Registry names replace the table names only when they are non-blank, so an empty
                // pair from a failed lookup leaves "Windows Mixed Reality" and "Microsoft".
                if (deviceInfo.Type == DeviceType.WindowsMixedReality)
                {
                    var propertyPair = CheckWindowsMixedRealityPropertyPair(device.Path);
                    if (!string.IsNullOrWhiteSpace(propertyPair.Key))
                    {
                        deviceInfo.DisplayName = propertyPair.Key;
                    }
                    if (!string.IsNullOrWhiteSpace(propertyPair.Value))
                    {
                        deviceInfo.ManufacturerName = propertyPair.Value;
                    }
                    // Looks up the current display name, and only the two registry friendly names
                    // in that table can match; the default table name is not a key.
                    if (WindowsMixedRealityDisplayNameWithDeviceType.ContainsKey(deviceInfo.DisplayName))
                    {
                        deviceInfo.Type = WindowsMixedRealityDisplayNameWithDeviceType[deviceInfo.DisplayName];
                    }
                    if (deviceInfo.Type == DeviceType.SamsungOdyssey)
                    {
                        isSamsungOdysseyConnectedInWmr = true;
                    }
                    else if (deviceInfo.Type == DeviceType.SamsungOdysseyPlus)
                    {
                        isSamsungOdysseyPlusConnectedInWmr = true;
                    }
                }
                deviceList.Add(deviceInfo);
            }
            // XOR is true when exactly one source reports the headset, for example when the
            // product ID probe found it but no WindowsMixedReality entry was remapped. The
            // mismatch is only logged, and the list is returned unchanged.
            if (isSamsungOdysseyConnected ^ isSamsungOdysseyConnectedInWmr)
            {
                Logger.GetInstance(typeof(HmdDeviceManager)).Error(
                    $"The connecting status of {DeviceType.SamsungOdyssey} is inconsistent",
                    "GetConnectedDeviceList");
            }
            if (isSamsungOdysseyPlusConnected ^ isSamsungOdysseyPlusConnectedInWmr)
            {
                Logger.GetInstance(typeof(HmdDeviceManager)).Error(
                    $"The connecting status of {DeviceType.SamsungOdysseyPlus} is inconsistent",
                    "GetConnectedDeviceList");
            }
            return deviceList;
        }

        /// <summary>
        /// Copies a byte buffer into a new instance of the given struct type through unmanaged
        /// memory. It returns null for a null or empty buffer and for one shorter than
        /// Marshal.SizeOf(type); bytes past that size are ignored.
        /// </summary>
        private static object GetObjectFromBytes(byte[] buffer, Type type)
        {
            object o = null;
            if (buffer == null || buffer.Length == 0)
            {
                return o;
            }
            var handle = IntPtr.Zero;
            try
            {
                // If the marshaled size is not positive, nothing is allocated and null is
                // returned.
                var size = Marshal.SizeOf(type);
                if (size > 0)
                {
                    if (buffer.Length < size)
                    {
                        Logger.GetInstance(typeof(HmdDeviceManager)).Error(
                            $"buffer size is smaller than object of {type}",
                            "GetObjectFromBytes");
                        return null;
                    }
                    // The bytes are copied into this block and unmarshaled from it, and the
                    // finally clause frees the block whether or not an exception occurs.
                    handle = Marshal.AllocHGlobal(size);
                    if (handle != IntPtr.Zero)
                    {
                        Marshal.Copy(buffer, 0, handle, size);
                        o = Marshal.PtrToStructure(handle, type);
                    }
                    else
                    {
                        Logger.GetInstance(typeof(HmdDeviceManager)).Error(
                            $"can not allocate memory to create object of {type}",
                            "GetObjectFromBytes");
                        return null;
                    }
                }
            }
            finally
            {
                if (handle != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(handle);
                }
            }
            return o;
        }

        /// <summary>
        /// Returns true as soon as any HID device with vendor "0BB4" and product "0309" yields a
        /// feature report whose EyeTrackingSupported byte is 1.
        /// </summary>
        private static bool IsEyeTrackingDeviceConnected(List<UsbManager.DeviceInfo> deviceInfos)
        {
            if (deviceInfos == null || deviceInfos.Count <= 0)
            {
                return false;
            }
            foreach (var info in deviceInfos)
            {
                if (info.VendorId.Equals("0BB4", StringComparison.OrdinalIgnoreCase) &&
                    info.ProductId.Equals("0309", StringComparison.OrdinalIgnoreCase))
                {
                    var obj = GetObjectFromBytes(UsbManager.GetHidFeatureReport(info.Path, 4), typeof(ViveProFeatureReport));
                    // The pattern match fails when GetObjectFromBytes returns null, so an empty or
                    // short report counts as no support and the scan moves on.
                    if (obj is ViveProFeatureReport report && report.EyeTrackingSupported == 1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Matches on vendor and product ID only, ignoring case, and GetConnectedDeviceList checks
        /// the result against the registry-based detection.
        /// </summary>
        private static bool IsSamsungOdysseyConnected(List<UsbManager.DeviceInfo> deviceInfos)
        {
            if (deviceInfos == null || deviceInfos.Count <= 0)
            {
                return false;
            }
            foreach (var info in deviceInfos)
            {
                if (info.VendorId.Equals("04E8", StringComparison.OrdinalIgnoreCase) &&
                    info.ProductId.Equals("7310", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same probe as IsSamsungOdysseyConnected, but with product ID "7312".
        /// </summary>
        private static bool IsSamsungOdysseyPlusConnected(List<UsbManager.DeviceInfo> deviceInfos)
        {
            if (deviceInfos == null || deviceInfos.Count <= 0)
            {
                return false;
            }
            foreach (var info in deviceInfos)
            {
                if (info.VendorId.Equals("04E8", StringComparison.OrdinalIgnoreCase) &&
                    info.ProductId.Equals("7312", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // Public
        public static string ToSupportedDisplayName(DeviceType deviceType)
        {
            // Returns "Unknown Device" for any type without a table entry, including Unknown and
            // both Vive Focus members.
            if (!DeviceTypeWithDisplayName.ContainsKey(deviceType))
            {
                return DefaultDisplayName;
            }
            return DeviceTypeWithDisplayName[deviceType];
        }

        /// <summary>
        /// Returns "Unknown Manufacturer" for types without an entry, including Unknown,
        /// BraribexViveFocus and BraribexViveFocusPlus.
        /// </summary>
        public static string ToSupportedManufacturerName(DeviceType deviceType)
        {
            if (!DeviceTypeWithManufacturerName.ContainsKey(deviceType))
            {
                return DefaultManufacturerName;
            }
            return DeviceTypeWithManufacturerName[deviceType];
        }
    }
}
