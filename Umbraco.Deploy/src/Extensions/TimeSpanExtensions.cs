using System;
using System.Globalization;

namespace Umbraco.Deploy.Extensions
{
    internal static class TimeSpanExtensions
    {
        /// <summary>
        /// Gets the duration in whole milliseconds, rounded to the nearest.
        /// </summary>
        public static int RoundedTotalMilliseconds(this TimeSpan timeSpan)
        {
            return (int) Math.Round(timeSpan.TotalMilliseconds, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Gets a short, readable form of a duration, e.g. "850ms", "12.35s", "3m 05s" or "2h 03m 05s".
        /// </summary>
        public static string ToShortString(this TimeSpan timeSpan)
        {
            if (timeSpan < TimeSpan.Zero)
                return "-" + timeSpan.Negate().ToShortString();
            if (timeSpan.TotalSeconds < 1)
                return timeSpan.RoundedTotalMilliseconds().ToString(CultureInfo.InvariantCulture) + "ms";
            if (timeSpan.TotalMinutes < 1)
                return timeSpan.TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture) + "s";
            if (timeSpan.TotalHours < 1)
                return string.Format(CultureInfo.InvariantCulture, "{0}m {1:00}s", timeSpan.Minutes, timeSpan.Seconds);
            return string.Format(CultureInfo.InvariantCulture, "{0}h {1:00}m {2:00}s", (int) timeSpan.TotalHours, timeSpan.Minutes, timeSpan.Seconds);
        }
    }
}
