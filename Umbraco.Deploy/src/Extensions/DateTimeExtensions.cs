using System;

namespace Umbraco.Deploy.Extensions
{
    internal static class DateTimeExtensions
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Gets the number of whole seconds between the Unix epoch and a date, in UTC; a date of unspecified kind is taken as UTC.
        /// </summary>
        public static long ToUnixTimestamp(this DateTime dateTime)
        {
            var utc = dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : dateTime;
            return (long) Math.Floor((utc - UnixEpoch).TotalSeconds);
        }
    }
}
