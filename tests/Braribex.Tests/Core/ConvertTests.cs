/*
 * Checks the project's Convert helpers: epoch milliseconds in a string become a UTC DateTime and
 * back, and the System.Convert look-alikes behave like it.
 */
using System;
using Braribex.Vita.Core.Util;
using Xunit;
using Convert = Braribex.Vita.Core.Util.Convert;

namespace Braribex.Tests.Core
{
    public class ConvertTests
    {
        [Fact]
        public void EpochMillisecondsRoundTripInUtc()
        {
            var time = "1500".ToDateTime();

            Assert.Equal(DateTimeKind.Utc, time.Kind);
            // "1500" is read as milliseconds, which is 1.5 seconds after the Unix epoch.
            Assert.Equal(DateTime.UnixEpoch.AddSeconds(1.5), time);
            Assert.Equal(1500L, time.ToTimestampInMilli());
        }

        [Fact]
        public void LookAlikesFollowSystemConvert()
        {
            Assert.Equal(0L, Convert.ToInt64(null));
            Assert.Equal("00ff10", Convert.ToHexString(Convert.FromHexString("00FF10")));
        }
    }
}
