/*
 * Checks that preferences committed under a fresh label are read back by a new asynchronous load.
 * Typed getters give defaults for missing or unparsable values, and clearing then committing
 * removes the stored keys. The factory returns the same instance for a given type.
 */
using System;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Preference;
using Braribex.Vita.Core.Preference;
using Xunit;

namespace Braribex.Tests.CoreRuntime
{
    public class PreferencesTests
    {
        [Fact]
        public async Task CommittedValuesAreReadBackByANewLoadAndClearedValuesAreGone()
        {
            var label = "test_" + Guid.NewGuid().ToString("N");
            var factory = PreferenceFactory.GetInstance<PreferenceFactoryImpl>();
            Assert.Same(factory, PreferenceFactory.GetInstance<PreferenceFactoryImpl>());

            Assert.True(factory.LoadPreferences(label).Put("name", "value").Put("time", 1500L).Put("bad", "x1").Commit());

            var loaded = await factory.LoadPreferencesAsync(label);
            Assert.Equal("value", loaded.ParseString("name"));
            Assert.Equal(1500L, loaded.ParseLong("time"));
            // "x1" is not a number, so ParseLong gives 0, while the key still counts as one of the
            // three stored.
            Assert.Equal(0L, loaded.ParseLong("bad"));
            Assert.Null(loaded.ParseString("missing"));
            Assert.Equal(3, loaded.AllKeys().Count);

            Assert.True(await loaded.Clear().CommitAsync());
            Assert.False(factory.LoadPreferences(label).HasKey("name"));
        }
    }
}
