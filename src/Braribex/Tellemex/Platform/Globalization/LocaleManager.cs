/*
 * Maps between three locale vocabularies: ISO-style codes such as "en_US", native display names,
 * and Steam language names. The dictionaries are filled once by the static constructor. When
 * running on Windows, reading and writing the user's locale is routed to the registry code. The
 * conversions fall back to fixed defaults (en_US, an empty display name, or "english") instead of
 * returning null. The reverse tables are derived from the forward ones, so adding a locale means
 * editing SupportedLocale, Iso639WithDisplayName and, if Steam has it, Iso639WithSteamLocale. On
 * other platforms, reads return defaults and writes return false.
 */
using System.Collections.Generic;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Globalization
{
    internal static partial class LocaleManager
    {
        /// <summary>
        /// Remaps stored codes that are not themselves supported. Only FetchLocaleFromViveOobe and
        /// GetLocaleFromConfig apply it; ToSupportedIso639Locale does not.
        /// </summary>
        private static readonly Dictionary<string, string> CorrectedIso639Locale;
        private static readonly Dictionary<string, string> DisplayNameWithIso639;
        private static readonly Dictionary<string, string> Iso639WithDisplayName;
        private static readonly Dictionary<string, string> Iso639WithSteamLocale;
        private static readonly Dictionary<string, string> SteamLocaleWithIso639;
        /// <summary>
        /// Ordered list of supported codes. GetSupportedLocales returns this same list object, so a
        /// caller that modifies it changes what every later caller sees.
        /// </summary>
        private static readonly List<string> SupportedLocale;
        private const string DefaultDisplayName = "";
        private const string DefaultIso639Locale = "en_US";
        private const string DefaultSteamLocale = "english";

        static LocaleManager()
        {
            CorrectedIso639Locale = new Dictionary<string, string>();
            DisplayNameWithIso639 = new Dictionary<string, string>();
            Iso639WithDisplayName = new Dictionary<string, string>();
            Iso639WithSteamLocale = new Dictionary<string, string>();
            SteamLocaleWithIso639 = new Dictionary<string, string>();
            SupportedLocale = new List<string>();

            // Runs once, before any static member is used, so every lookup method can rely on the
            // tables being complete.
            InitSupportedLocales();
        }

        private static void InitSupportedLocales()
        {
            SupportedLocale.Add("cs_CZ");
            SupportedLocale.Add("da_DK");
            SupportedLocale.Add("de_DE");
            SupportedLocale.Add("en_US");
            SupportedLocale.Add("es_ES");
            SupportedLocale.Add("es_US");
            SupportedLocale.Add("fi_FI");
            SupportedLocale.Add("fr_FR");
            SupportedLocale.Add("it_IT");
            SupportedLocale.Add("ja_JP");
            SupportedLocale.Add("ko_KR");
            SupportedLocale.Add("nb_NO");
            SupportedLocale.Add("nl_NL");
            SupportedLocale.Add("pl_PL");
            SupportedLocale.Add("ru_RU");
            SupportedLocale.Add("sv_SE");
            SupportedLocale.Add("zh_CN");
            SupportedLocale.Add("zh_TW");

            Iso639WithDisplayName.Add("cs_CZ", "Čeština");
            Iso639WithDisplayName.Add("da_DK", "Dansk");
            Iso639WithDisplayName.Add("de_DE", "Deutsch");
            Iso639WithDisplayName.Add("en_US", "English");
            Iso639WithDisplayName.Add("es_ES", "Español");
            Iso639WithDisplayName.Add("es_US", "Español (Estados Unidos)");
            Iso639WithDisplayName.Add("fi_FI", "Suomi");
            Iso639WithDisplayName.Add("fr_FR", "Français");
            Iso639WithDisplayName.Add("it_IT", "Italiano");
            Iso639WithDisplayName.Add("ja_JP", "日本語");
            Iso639WithDisplayName.Add("ko_KR", "한국어");
            Iso639WithDisplayName.Add("nb_NO", "Norsk bokmål");
            Iso639WithDisplayName.Add("nl_NL", "Nederlands");
            Iso639WithDisplayName.Add("pl_PL", "Polski");
            Iso639WithDisplayName.Add("ru_RU", "Pусский");
            Iso639WithDisplayName.Add("sv_SE", "Svenska");
            Iso639WithDisplayName.Add("zh_CN", "简体中文");
            Iso639WithDisplayName.Add("zh_TW", "繁體中文");

            // Builds the reverse display-name table from the forward one. Blank keys or names are
            // skipped. A name that is already present is logged and not overwritten, so the first
            // code to claim a name keeps it.
            foreach (var iso639Locale in Iso639WithDisplayName.Keys)
            {
                if (string.IsNullOrWhiteSpace(iso639Locale))
                {
                    continue;
                }

                var displayName = Iso639WithDisplayName[iso639Locale];
                if (string.IsNullOrWhiteSpace(displayName))
                {
                    continue;
                }

                if (DisplayNameWithIso639.ContainsKey(displayName))
                {
                    Logger.GetInstance(typeof(LocaleManager))
                        .Warn("Locale display name conflict: " + displayName, "InitSupportedLocales");
                    continue;
                }

                DisplayNameWithIso639.Add(displayName, iso639Locale);
            }

            // da_DK has no Steam entry, so ToSupportedSteamLocale("da_DK") falls back to
            // "english".
            Iso639WithSteamLocale.Add("cs_CZ", "czech");
            Iso639WithSteamLocale.Add("de_DE", "german");
            Iso639WithSteamLocale.Add("en_US", "english");
            Iso639WithSteamLocale.Add("es_ES", "spanish");
            Iso639WithSteamLocale.Add("es_US", "spanish");
            Iso639WithSteamLocale.Add("fi_FI", "finnish");
            Iso639WithSteamLocale.Add("fr_FR", "french");
            Iso639WithSteamLocale.Add("it_IT", "italian");
            Iso639WithSteamLocale.Add("ja_JP", "japanese");
            Iso639WithSteamLocale.Add("ko_KR", "koreana");
            Iso639WithSteamLocale.Add("nb_NO", "norwegian");
            Iso639WithSteamLocale.Add("nl_NL", "dutch");
            Iso639WithSteamLocale.Add("pl_PL", "polish");
            Iso639WithSteamLocale.Add("ru_RU", "russian");
            Iso639WithSteamLocale.Add("sv_SE", "swedish");
            Iso639WithSteamLocale.Add("zh_CN", "schinese");
            Iso639WithSteamLocale.Add("zh_TW", "tchinese");

            // es_ES and es_US both map to "spanish", so this loop always logs one conflict, and
            // only the first of the two keys enumerated gets the reverse entry.
            foreach (var iso639Locale in Iso639WithSteamLocale.Keys)
            {
                if (string.IsNullOrWhiteSpace(iso639Locale))
                {
                    continue;
                }

                var steamLocale = Iso639WithSteamLocale[iso639Locale];
                if (string.IsNullOrWhiteSpace(steamLocale))
                {
                    continue;
                }

                if (SteamLocaleWithIso639.ContainsKey(steamLocale))
                {
                    Logger.GetInstance(typeof(LocaleManager)).Warn(
                        "Steam locale " + steamLocale + " conflict with ISO-639 locales \"" +
                        SteamLocaleWithIso639[steamLocale] + "\" and \"" + iso639Locale + "\"",
                        "InitSupportedLocales");
                    continue;
                }

                SteamLocaleWithIso639.Add(steamLocale, iso639Locale);
            }

            // es_LA is not a supported code; readers that apply this table return es_US for it.
            CorrectedIso639Locale.Add("es_LA", "es_US");
        }

        /// <summary>
        /// Tries the input as a supported code, then as a display name, then as a Steam name, with
        /// case-sensitive matching. Examples: "fr_FR" gives "fr_FR"; "Deutsch" and "german" both
        /// give "de_DE"; "German" and "es_LA" match nothing and give "en_US".
        /// </summary>
        public static string ToSupportedIso639Locale(string possibleLocale)
        {
            if (string.IsNullOrWhiteSpace(possibleLocale))
            {
                return DefaultIso639Locale;
            }

            if (Iso639WithDisplayName.ContainsKey(possibleLocale))
            {
                return possibleLocale;
            }

            if (DisplayNameWithIso639.ContainsKey(possibleLocale))
            {
                return DisplayNameWithIso639[possibleLocale];
            }

            if (SteamLocaleWithIso639.ContainsKey(possibleLocale))
            {
                return SteamLocaleWithIso639[possibleLocale];
            }

            return DefaultIso639Locale;
        }

        /// <summary>
        /// A blank or unknown code returns DefaultDisplayName instead of throwing.
        /// </summary>
        public static string ToSupportedDisplayName(string iso639)
        {
            if (string.IsNullOrWhiteSpace(iso639))
            {
                return DefaultDisplayName;
            }

            return Iso639WithDisplayName.ContainsKey(iso639) ? Iso639WithDisplayName[iso639] : DefaultDisplayName;
        }

        public static string ToSupportedSteamLocale(string iso639)
        {
            if (string.IsNullOrWhiteSpace(iso639))
            {
                return DefaultSteamLocale;
            }

            return Iso639WithSteamLocale.ContainsKey(iso639) ? Iso639WithSteamLocale[iso639] : DefaultSteamLocale;
        }

        #region Fetch
        public static string FetchLocaleFromViveOobe()
        {
            // On other platforms the registry is never read, and the result is en_US.
            var language = DefaultIso639Locale;

            if (Vita.Core.Runtime.Platform.IsWindows)
            {
                language = Windows.FetchLocaleFromViveOobeInPlatform();
            }

            if (language == null)
            {
                language = DefaultIso639Locale;
            }

            // Example: a stored "es_LA" comes back as "es_US". Any other value passes through
            // unchanged, even if it is not in the supported list.
            return CorrectedIso639Locale.ContainsKey(language) ? CorrectedIso639Locale[language] : language;
        }
        #endregion

        #region Get
        public static string GetLocaleFromConfig()
        {
            return GetLocaleFromConfig(DefaultIso639Locale);
        }

        public static string GetLocaleFromConfig(string defaultLocale)
        {
            // Unlike the fetch path, a null here is replaced by string.Empty rather than en_US;
            // that includes a null defaultLocale on a non-Windows platform.
            var language = defaultLocale;

            if (Vita.Core.Runtime.Platform.IsWindows)
            {
                language = Windows.GetLocaleFromConfigInPlatform(defaultLocale);
            }

            if (language == null)
            {
                language = string.Empty;
            }

            return CorrectedIso639Locale.ContainsKey(language) ? CorrectedIso639Locale[language] : language;
        }
        #endregion

        public static List<string> GetSupportedLocales()
        {
            return SupportedLocale;
        }

        #region Push
        public static bool PushLocaleToSteam(string possibleLocale)
        {
            // Returns false without writing on other platforms; on Windows it returns whatever the
            // registry write reports.
            if (Vita.Core.Runtime.Platform.IsWindows)
            {
                return Windows.PushLocaleToSteamInPlatform(possibleLocale);
            }

            return false;
        }
        #endregion

        #region Set
        public static bool SetLocaleToConfig(string possibleLocale)
        {
            if (Vita.Core.Runtime.Platform.IsWindows)
            {
                return Windows.SetLocaleToConfigInPlatform(possibleLocale);
            }

            return false;
        }
        #endregion
    }
}
