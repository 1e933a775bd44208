/*
 * Checks that platform settings are read from process environment variables when they are asked
 * for. A set variable overrides the built-in or preset value, and an unset or unparsable one falls
 * back to it. Each test sets a variable, asserts through FeatureFactory.Internal, and clears the
 * variable in a finally block so no later test sees a leftover value.
 */
using System;
using Braribex.Tellemex.Platform.Util;
using Xunit;

namespace Braribex.Tests.Core
{
    /// <summary>Tests that change a setting for a while run alone, as settings are the process's environment.</summary>
    [CollectionDefinition(nameof(SettingsCollection), DisableParallelization = true)]
    public class SettingsCollection
    {
    }

    [Collection(nameof(SettingsCollection))]
    public class ConfigTests
    {
        [Fact]
        public void SettingPointsServiceAddressAtThisMachine()
        {
            const string key = "BraribexTellemexPlatformUsoppBaseUri";
            try
            {
                Environment.SetEnvironmentVariable(key, "http://127.0.0.1:5123/");
                Assert.Equal("http://127.0.0.1:5123/api/usopp/v1/package/pkg/1.0/iseol",
                    FeatureFactory.Internal.GetUsoppUriWith("https://preset.example", "pkg", "1.0").ToString());

                // Setting null removes the variable, so the preset argument becomes the base
                // again.
                Environment.SetEnvironmentVariable(key, null);
                Assert.Equal("https://preset.example/api/usopp/v1/package/pkg/1.0/iseol",
                    FeatureFactory.Internal.GetUsoppUriWith("https://preset.example", "pkg", "1.0").ToString());
            }
            finally
            {
                Environment.SetEnvironmentVariable(key, null);
            }
        }

        [Fact]
        public void IntSettingThatIsNoNumberGivesDefault()
        {
            const string key = "BraribexTellemexPlatformEventEventSessionValidTimeInMilli";
            try
            {
                Environment.SetEnvironmentVariable(key, "5000");
                Assert.Equal(5000, FeatureFactory.Internal.GetEventEventSessionValidTimeInMilli());

                // A value that does not parse as an integer yields the
                // EventEventSessionValidTimeInMilli default instead of throwing.
                Environment.SetEnvironmentVariable(key, "soon");
                Assert.Equal(FeatureFactory.Internal.EventEventSessionValidTimeInMilli,
                    FeatureFactory.Internal.GetEventEventSessionValidTimeInMilli());
            }
            finally
            {
                Environment.SetEnvironmentVariable(key, null);
            }
        }
    }
}
