/*
 * Windows half of the locale manager, which reads and writes a "Language" string value under
 * per-user and machine registry keys through the Registry helper. Reads of the user setting try
 * the Vive key first, then the Tellemex key, then the caller's default. Writes first normalize the
 * input to a supported ISO code. Steam's per-user key receives a Steam language name instead of an
 * ISO code. The public LocaleManager methods call into this class only after checking that the
 * platform is Windows.
 */
using Braribex.Vita.Core.Util;

namespace Braribex.Tellemex.Platform.Globalization
{
    internal static partial class LocaleManager
    {
        public class Windows
        {
            private const string BraribexViveHkcuRegistryPath = @"SOFTWARE\BRARIBEX\BRARIBEX Vive";
            private const string BraribexViveHklmRegistryPath = @"SOFTWARE\BraribexVive";
            private const string TellemexHkcuRegistryPath = @"SOFTWARE\BRARIBEX\Tellemex";
            private const string SteamHkcuRegistryPath = @"SOFTWARE\Valve\Steam";

            private const string LanguageRegistryKey = "Language";

            #region Fetch
            /// <summary>
            /// Unlike the other reads, this one uses the machine-wide hive, and it passes en_US as
            /// the default argument; the caller still replaces a null result with en_US.
            /// </summary>
            internal static string FetchLocaleFromViveOobeInPlatform()
            {
                return Registry.GetStringValue(Registry.Hive.LocalMachine, BraribexViveHklmRegistryPath,
                    LanguageRegistryKey, DefaultIso639Locale);
            }
            #endregion

            #region Get
            internal static string GetLocaleFromConfigInPlatform(string defaultLocale)
            {
                // An empty default is passed here so that a missing value comes back blank and
                // lets the next source be tried. Example: if the Vive key is unset and the
                // Tellemex key holds "ja_JP", the result is "ja_JP"; if both are unset, the result
                // is defaultLocale.
                var language = GetLocaleFromHkcuBraribexVive(string.Empty);

                if (string.IsNullOrWhiteSpace(language))
                {
                    language = GetLocaleFromHkcuTellemex(string.Empty);
                }

                return string.IsNullOrWhiteSpace(language) ? defaultLocale : language;
            }

            private static string GetLocaleFromHkcuBraribexVive(string defaultLocale)
            {
                return Registry.GetStringValue(Registry.Hive.CurrentUser, BraribexViveHkcuRegistryPath,
                    LanguageRegistryKey, defaultLocale);
            }

            private static string GetLocaleFromHkcuTellemex(string defaultLocale)
            {
                return Registry.GetStringValue(Registry.Hive.CurrentUser, TellemexHkcuRegistryPath,
                    LanguageRegistryKey, defaultLocale);
            }
            #endregion

            #region Push
            internal static bool PushLocaleToSteamInPlatform(string possibleLocale)
            {
                // Example: "de_DE" is written as "german", and a blank or unknown input is written
                // as "english".
                return Registry.SetStringValue(Registry.Hive.CurrentUser, SteamHkcuRegistryPath, LanguageRegistryKey,
                    ToSupportedSteamLocale(possibleLocale));
            }
            #endregion

            #region Set
            internal static bool SetLocaleToConfigInPlatform(string possibleLocale)
            {
                var supportedLanguage = ToSupportedIso639Locale(possibleLocale);

                // The && short-circuits, so the Tellemex key is written only when the Vive write
                // reports success, and the result is true only when both writes succeed.
                return SetLocaleToHkcuBraribexVive(supportedLanguage) && SetLocaleToHkcuTellemex(supportedLanguage);
            }

            private static bool SetLocaleToHkcuBraribexVive(string iso639)
            {
                return Registry.SetStringValue(Registry.Hive.CurrentUser, BraribexViveHkcuRegistryPath, LanguageRegistryKey,
                        iso639);
            }

            private static bool SetLocaleToHkcuTellemex(string iso639)
            {
                return Registry.SetStringValue(Registry.Hive.CurrentUser, TellemexHkcuRegistryPath, LanguageRegistryKey,
                        iso639);
            }
            #endregion
        }
    }
}
