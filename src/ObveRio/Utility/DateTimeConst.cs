/*
 * Shared UTC DateTime bounds, 12 hours above the smallest and 13 hours below the largest
 * representable value, so shifting them by up to those amounts stays in range, plus the Unix
 * epoch.
 */
using System;

namespace ObveRio.Utility
{
    public static class DateTimeConst
    {
        public static readonly DateTime MIN = new DateTime(0, DateTimeKind.Utc) + TimeSpan.FromHours(12);

        public static readonly DateTime MAX =
            new DateTime(9999, 12, 31, 23, 59, 59, 999, DateTimeKind.Utc) - TimeSpan.FromHours(13);

        //Epoch time
        public static readonly DateTime EPOCH_START = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}
