/*
 * Registers and removes OpenVR application manifests and sets auto-launch, by loading the
 * openvr_api library of an installed SteamVR at run time and calling into its IVRApplications
 * function table. Each public method wraps one table call in CallApplications. That method loads
 * the library, initializes OpenVR as a utility application, fetches the table, runs the call and
 * shuts OpenVR down again, so no connection is kept between calls. The three entry points are
 * bound as delegates by export name, and the interface methods by table slot.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Braribex.Tellemex.Platform.Diagnostics;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.VR.OpenVR
{
    /// <summary>
    /// Application registration in the OpenVR runtime, through the IVRApplications interface of
    /// the openvr_api library that the installed SteamVR ships (so Windows only). Without that
    /// library, or when the runtime can not be reached, a call gives RuntimeNotInstalled. Any other
    /// value is OpenVR's own application error code, passed through.
    /// </summary>
    internal static class Runtime
    {
        public enum ApplicationError
        {
            None = 0,
            RuntimeNotInstalled = -1,
            UnsupportedPlatform = -2
        }

        /// <summary>
        /// The FnTable: prefix asks VR_GetGenericInterface for a flat table of function pointers,
        /// which GetSlot indexes into. The slot numbers below hold only for this interface version.
        /// </summary>
        private const string ApplicationsInterfaceVersion = "FnTable:IVRApplications_007";

        /// <summary>EVRApplicationType.VRApplication_Utility: no scene, no hardware.</summary>
        private const int ApplicationTypeUtility = 4;

        /// <summary>Slots of the IVRApplications function table.</summary>
        private const int SlotAddApplicationManifest = 0;
        private const int SlotRemoveApplicationManifest = 1;
        private const int SlotSetApplicationAutoLaunch = 17;

        /// <summary>
        /// The exported entry points are declared cdecl and the table functions stdcall. Strings
        /// are marshalled as UTF-8 and bools as one byte.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint InitInternal2(ref int error, int applicationType, [MarshalAs(UnmanagedType.LPUTF8Str)] string startupInfo);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr GetGenericInterface([MarshalAs(UnmanagedType.LPUTF8Str)] string interfaceVersion, ref int error);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ShutdownInternal();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int AddApplicationManifestFn([MarshalAs(UnmanagedType.LPUTF8Str)] string manifestFullPath, [MarshalAs(UnmanagedType.I1)] bool temporary);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int RemoveApplicationManifestFn([MarshalAs(UnmanagedType.LPUTF8Str)] string manifestFullPath);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SetApplicationAutoLaunchFn([MarshalAs(UnmanagedType.LPUTF8Str)] string appKey, [MarshalAs(UnmanagedType.I1)] bool autoLaunch);

        public static ApplicationError AddApplicationManifest(FileInfo manifestPath)
        {
            // FullName passes an absolute path, and false registers the manifest permanently
            // rather than only for this session.
            return CallApplications(table => GetSlot<AddApplicationManifestFn>(table, SlotAddApplicationManifest)(manifestPath.FullName, false),
                "AddApplicationManifest");
        }

        public static ApplicationError RemoveApplicationManifest(FileInfo manifestPath)
        {
            return CallApplications(table => GetSlot<RemoveApplicationManifestFn>(table, SlotRemoveApplicationManifest)(manifestPath.FullName),
                "RemoveApplicationManifest");
        }

        public static ApplicationError SetApplicationAutoLaunch(string appKey, bool autoLaunch)
        {
            return CallApplications(table => GetSlot<SetApplicationAutoLaunchFn>(table, SlotSetApplicationAutoLaunch)(appKey, autoLaunch),
                "SetApplicationAutoLaunch");
        }

        /// <summary>
        /// Connects to the runtime as a utility application, makes one IVRApplications call and
        /// disconnects.
        /// </summary>
        private static ApplicationError CallApplications(Func<IntPtr, int> call, string method)
        {
            var library = LoadOpenVRApi();
            if (library == IntPtr.Zero)
            {
                Logger.GetInstance(typeof(Runtime)).Error("Can not load openvr_api of an installed SteamVR", method);
                return ApplicationError.RuntimeNotInstalled;
            }

            var error = 0;
            // Only error is checked; the returned value is not used. If initialization fails, the
            // method returns before the try block, so shutdown is not called for a runtime that
            // never started.
            GetExport<InitInternal2>(library, "VR_InitInternal2")(ref error, ApplicationTypeUtility, null);
            if (error != 0)
            {
                Logger.GetInstance(typeof(Runtime)).Error("Can not initialize OpenVR, error: " + error, method);
                return ApplicationError.RuntimeNotInstalled;
            }

            try
            {
                var table = GetExport<GetGenericInterface>(library, "VR_GetGenericInterface")(ApplicationsInterfaceVersion, ref error);
                // error still holds 0 from the successful init, so a nonzero value here comes from
                // this lookup.
                if (table == IntPtr.Zero || error != 0)
                {
                    Logger.GetInstance(typeof(Runtime)).Error("Can not get " + ApplicationsInterfaceVersion + ", error: " + error, method);
                    return ApplicationError.RuntimeNotInstalled;
                }

                // OpenVR's application error code is cast straight through: 0 maps to None, and
                // positive codes have no named member.
                return (ApplicationError)call(table);
            }
            finally
            {
                // Runs on every path after a successful init, including a failed table lookup and
                // an exception from the call.
                GetExport<ShutdownInternal>(library, "VR_ShutdownInternal")();
            }
        }

        private static T GetExport<T>(IntPtr library, string name) where T : Delegate
        {
            return Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));
        }

        private static T GetSlot<T>(IntPtr table, int slot) where T : Delegate
        {
            // Each slot is one pointer wide, so slot 17 is read at byte offset 136 in a 64-bit
            // process and at offset 68 in a 32-bit one.
            return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(table, slot * IntPtr.Size));
        }

        /// <summary>
        /// The openvr_api of the first installed SteamVR that has one of this process's bitness.
        /// </summary>
        private static IntPtr LoadOpenVRApi()
        {
            // Runtimes are tried in the order SteamVRManager returns them. A missing path, or a
            // library that fails to load, moves on to the next runtime.
            foreach (var steamVR in SteamVRManager.GetRuntimeList())
            {
                var path = Environment.Is64BitProcess ? steamVR.OpenVRAPI64Path : steamVR.OpenVRAPI32Path;
                if (path != null && NativeLibrary.TryLoad(path.FullName, out var library))
                {
                    return library;
                }
            }

            return IntPtr.Zero;
        }
    }
}
