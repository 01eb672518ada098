/*
 * Converts between DateTime and Unix epoch milliseconds.
 */
using System;

namespace Seldevel.Utils
{
    public static class UnixTimeExtensions
    {
        public static long ToUnixTime(this DateTime dateTime)
        {
            // ToUniversalTime treats an Unspecified kind as local time before the conversion.
            return new DateTimeOffset(dateTime.ToUniversalTime()).ToUnixTimeMilliseconds();
        }

        public static DateTime FromUnixTime(this long unixMilliseconds)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds).UtcDateTime;
        }
    }
}
