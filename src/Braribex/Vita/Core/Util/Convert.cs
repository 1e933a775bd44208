using System;
using System.Globalization;

namespace Braribex.Vita.Core.Util
{
    /// <summary>
    /// Conversions: Unix-epoch milliseconds, hex, and the System.Convert look-alikes that files
    /// aliasing this class call.
    /// </summary>
    public static class Convert
    {
        public static long ToTimestampInMilli(this DateTime dt)
        {
            return (long) (dt.ToUniversalTime() - DateTime.UnixEpoch).TotalMilliseconds;
        }

        /// <summary>
        /// Reads Unix-epoch milliseconds written in decimal into a UTC DateTime.
        /// </summary>
        public static DateTime ToDateTime(this string s)
        {
            return DateTime.UnixEpoch.AddMilliseconds(long.Parse(s, CultureInfo.InvariantCulture));
        }

        public static byte[] FromBase64String(string s)
        {
            return System.Convert.FromBase64String(s);
        }

        public static string ToBase64String(byte[] b)
        {
            return System.Convert.ToBase64String(b);
        }

        public static byte[] FromHexString(string s)
        {
            return System.Convert.FromHexString(s);
        }

        public static string ToHexString(byte[] b)
        {
            return System.Convert.ToHexStringLower(b);
        }

        public static int ToInt32(string s)
        {
            return System.Convert.ToInt32(s);
        }

        public static long ToInt64(string s)
        {
            return System.Convert.ToInt64(s);
        }
    }
}
