/*
 * Answers platform feature questions by reading string values from the local-machine registry
 * hive. The factory override returns a new DefaultFeatures, and each of its overrides reads one or
 * two values and compares them, ignoring case, with a fixed expected string. Nothing is cached, so
 * every call reads the registry again and sees any change made since the last call. The two
 * runtime-mode checks read the same value name but treat a missing value in opposite ways.
 */
using VitaCore = Braribex.Vita.Core;

namespace Braribex.Tellemex.Platform.Util
{
    internal class DefaultFeatureFactory : FeatureFactory
    {
        /// <summary>
        /// Builds a new instance on every call; DefaultFeatures holds only constants, so separate
        /// instances answer alike.
        /// </summary>
        protected override Features OnGetFeatures()
        {
            return new DefaultFeatures();
        }

        public class DefaultFeatures : Features
        {
            /// <summary>
            /// The runtime mode is read only under the Tellemex key, while the user modes are
            /// checked under both keys.
            /// </summary>
            private const string RegistryKeyPathVive = "SOFTWARE\\BRARIBEX\\Vive";

            private const string RegistryKeyPathTellemex = "SOFTWARE\\BRARIBEX\\Tellemex";

            private const string RegistryValueDataArcadeRuntimeMode = "Arcade";

            private const string RegistryValueDataDesktopRuntimeMode = "Desktop";

            /// <summary>
            /// Expected data strings for the user modes; a user mode is on only when the value read
            /// under its matching name equals this string, ignoring case.
            /// </summary>
            private const string RegistryValueDataDogfoodUserMode = "60ba3bee-a631-44bc-a9aa-beeb600ac99e";

            private const string RegistryValueDataGodUserMode = "7c23468c-e2e1-4759-9a36-23730be1aa5d";

            private const string RegistryValueDataTesterUserMode = "10c9a401-e0a7-4980-95ac-f9c9b30c8c59";

            private const string RegistryValueNameRuntimeMode = "SDKRuntimeMode";

            /// <summary>
            /// Value names for the user modes; each method pairs a name with the data constant of
            /// the same mode.
            /// </summary>
            private const string RegistryValueNameDogfoodUserMode = "6075c3cd-5564-41cd-b290-dc153ad973bd";

            private const string RegistryValueNameGodUserMode = "abcef712-ed4e-4a34-acdd-914cda6ffad3";

            private const string RegistryValueNameTesterUserMode = "e455f35e-e513-484a-a44f-f8ba37b13261";

            /// <summary>
            /// Arcade is off when the value is absent; data such as "ARCADE" matches because case
            /// is ignored, while "Desktop" or any other text gives false.
            /// </summary>
            protected override bool OnIsArcadeRuntimeModeEnabled()
            {
                var stringValue =
                    VitaCore.Util.Registry.GetStringValue(VitaCore.Util.Registry.Hive.LocalMachine, RegistryKeyPathTellemex,
                        RegistryValueNameRuntimeMode);
                if (stringValue == null)
                {
                    return false;
                }

                return string.Equals(stringValue, RegistryValueDataArcadeRuntimeMode, System.StringComparison.InvariantCultureIgnoreCase);
            }

            protected override bool OnIsDesktopRuntimeModeEnabled()
            {
                var stringValue =
                    VitaCore.Util.Registry.GetStringValue(VitaCore.Util.Registry.Hive.LocalMachine, RegistryKeyPathTellemex,
                        RegistryValueNameRuntimeMode);
                // Desktop is the default, so a missing value returns true here while the arcade
                // check returns false; with data "Arcade" the result flips, and any other text
                // makes both checks false.
                if (stringValue == null)
                {
                    return true;
                }

                return string.Equals(stringValue, RegistryValueDataDesktopRuntimeMode, System.StringComparison.InvariantCultureIgnoreCase);
            }

            /// <summary>
            /// Either key is enough: the result is true if the Vive value or the Tellemex value
            /// matches. A read that yields null makes string.Equals return false for that side, so
            /// no separate null check is needed.
            /// </summary>
            protected override bool OnIsDogfoodUserModeEnabled()
            {
                var viveStringValue =
                    VitaCore.Util.Registry.GetStringValue(VitaCore.Util.Registry.Hive.LocalMachine, RegistryKeyPathVive,
                        RegistryValueNameDogfoodUserMode);

                var tellemexStringValue =
                    VitaCore.Util.Registry.GetStringValue(VitaCore.Util.Registry.Hive.LocalMachine, RegistryKeyPathTellemex,
                        RegistryValueNameDogfoodUserMode);

                return string.Equals(viveStringValue, RegistryValueDataDogfoodUserMode, System.StringComparison.InvariantCultureIgnoreCase)
                       || string.Equals(tellemexStringValue, RegistryValueDataDogfoodUserMode, System.StringComparison.InvariantCultureIgnoreCase);
            }

            /// <summary>
            /// Follows the same two-key rule as the dogfood check, using the god-mode name and
            /// data.
            /// </summary>
            protected override bool OnIsGodUserModeEnabled()
            {
                var viveStringValue =
                    VitaCore.Util.Registry.GetStringValue(VitaCore.Util.Registry.Hive.LocalMachine, RegistryKeyPathVive,
                        RegistryValueNameGodUserMode);

                var tellemexStringValue =
                    VitaCore.Util.Registry.GetStringValue(VitaCore.Util.Registry.Hive.LocalMachine, RegistryKeyPathTellemex,
                        RegistryValueNameGodUserMode);

                return string.Equals(viveStringValue, RegistryValueDataGodUserMode, System.StringComparison.InvariantCultureIgnoreCase)
                       || string.Equals(tellemexStringValue, RegistryValueDataGodUserMode, System.StringComparison.InvariantCultureIgnoreCase);
            }

            /// <summary>
            /// Follows the same two-key rule again, using the tester-mode name and data.
            /// </summary>
            protected override bool OnIsTesterUserModeEnabled()
            {
                var viveStringValue =
                    VitaCore.Util.Registry.GetStringValue(VitaCore.Util.Registry.Hive.LocalMachine, RegistryKeyPathVive,
                        RegistryValueNameTesterUserMode);

                var tellemexStringValue =
                    VitaCore.Util.Registry.GetStringValue(VitaCore.Util.Registry.Hive.LocalMachine, RegistryKeyPathTellemex,
                        RegistryValueNameTesterUserMode);

                return string.Equals(viveStringValue, RegistryValueDataTesterUserMode, System.StringComparison.InvariantCultureIgnoreCase)
                       || string.Equals(tellemexStringValue, RegistryValueDataTesterUserMode, System.StringComparison.InvariantCultureIgnoreCase);
            }
        }
    }
}
