/*
 * Checks that off Windows the features report desktop runtime mode, not arcade mode, and none of
 * the god, dogfood or tester user modes. On Windows, the test returns without checks.
 */
using Braribex.Tellemex.Platform.Util;
using Xunit;

namespace Braribex.Tests.Platform
{
    public class UtilTests
    {
        [Fact]
        public void Features_without_registry_values_are_desktop_mode_and_no_user_mode()
        {
            if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                return;
            }

            var features = FeatureFactory.GetInstance().GetFeatures();

            Assert.True(features.IsDesktopRuntimeModeEnabled());
            Assert.False(features.IsArcadeRuntimeModeEnabled());
            Assert.False(features.IsGodUserModeEnabled() || features.IsDogfoodUserModeEnabled() || features.IsTesterUserModeEnabled());
        }
    }
}
