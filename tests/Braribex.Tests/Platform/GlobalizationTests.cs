/*
 * Checks LocaleManager's config access and locale-name conversion. Off Windows, the config yields
 * "en_US" or the given fallback, and both setters return false. The conversions map display and
 * other forms to ISO codes, falling back to "en_US", "english" or an empty string for unsupported
 * input.
 */
using Braribex.Tellemex.Platform.Globalization;
using Xunit;

namespace Braribex.Tests.Platform
{
    public class GlobalizationTests
    {
        [Fact]
        public void Locale_from_config_falls_back_to_the_default_off_windows()
        {
            // On Windows, the test returns early and checks nothing.
            if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                return;
            }

            Assert.Equal("en_US", LocaleManager.GetLocaleFromConfig());
            Assert.Equal("fr_FR", LocaleManager.GetLocaleFromConfig("fr_FR"));
            Assert.False(LocaleManager.SetLocaleToConfig("de_DE"));
            Assert.False(LocaleManager.PushLocaleToSteam("de_DE"));
        }

        [Fact]
        public void Locale_names_convert_between_iso_display_and_steam_forms()
        {
            Assert.Equal("ja_JP", LocaleManager.ToSupportedIso639Locale("日本語"));
            Assert.Equal("ko_KR", LocaleManager.ToSupportedIso639Locale("koreana"));
            Assert.Equal("en_US", LocaleManager.ToSupportedIso639Locale("klingon"));
            Assert.Equal("english", LocaleManager.ToSupportedSteamLocale("da_DK"));
            Assert.Equal("", LocaleManager.ToSupportedDisplayName("xx_XX"));
        }
    }
}
