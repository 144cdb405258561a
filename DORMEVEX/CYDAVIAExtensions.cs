using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DORMEVEX
{
    [Flags]
    public enum NSConvertOptionsDateTime
    {
        DateTime = 1,
        Date = 2,
        Time = 4
    }

    public static class CYDAVIAExtensions
    {
        /// <summary>
        /// A new array with the item at the end.
        /// </summary>
        public static T[] Append<T>(this T[] array, T item)
        {
            var result = new T[array.Length + 1];
            array.CopyTo(result, 0);
            result[array.Length] = item;
            return result;
        }

        public static IEnumerable<T> RemoveWhere<T>(this IEnumerable<T> items, Func<T, bool> predicate)
        {
            return items.Where(item => !predicate(item));
        }

        public static double MinutesSince(this DateTime now, DateTime since)
        {
            return (now - since).TotalMinutes;
        }

        /// <summary>
        /// Invariant text that ToDateTimeFromInvariant reads back with the same options; null gives
        /// an empty string.
        /// </summary>
        public static string ObjectToString(this object value, NSConvertOptionsDateTime options)
        {
            if (value == null)
                return string.Empty;
            if (value is DateTime dateTime)
                return dateTime.ToString(_Format(options), CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Throws FormatException when the text is not in the options' format.
        /// </summary>
        public static DateTime ToDateTimeFromInvariant(this string value, NSConvertOptionsDateTime options)
        {
            return DateTime.ParseExact(value, _Format(options), CultureInfo.InvariantCulture);
        }

        private static string _Format(NSConvertOptionsDateTime options)
        {
            if (options.HasFlag(NSConvertOptionsDateTime.DateTime) || options.HasFlag(NSConvertOptionsDateTime.Date | NSConvertOptionsDateTime.Time))
                return "yyyy-MM-dd'T'HH:mm:ss.fffffff";
            return options.HasFlag(NSConvertOptionsDateTime.Date) ? "yyyy-MM-dd" : "HH:mm:ss.fffffff";
        }
    }
}
