// Stand-in for the host CMS: helpers on strings.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Umbraco.Core
{
    public static class StringExtensions
    {
        /// <summary>
        /// Compares two strings, ignoring case.
        /// </summary>
        public static bool InvariantEquals(this string compare, string compareTo)
            => string.Equals(compare, compareTo, StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// Tells whether a string contains another, ignoring case.
        /// </summary>
        public static bool InvariantContains(this string compare, string compareTo)
            => compare.IndexOf(compareTo, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Formats a string with the invariant culture.
        /// </summary>
        public static string InvariantFormat(this string format, params object[] args)
            => args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);

        public static bool IsNullOrWhiteSpace(this string value) => string.IsNullOrWhiteSpace(value);

        /// <summary>
        /// Appends a character to a string unless the string already ends with it.
        /// </summary>
        public static string EnsureEndsWith(this string input, char value)
            => input.EndsWith(value.ToString()) ? input : input + value;

        /// <summary>
        /// Replaces each of some characters by a character.
        /// </summary>
        public static string ReplaceMany(this string text, char[] chars, char replacement)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            var result = text.ToCharArray();
            for (var i = 0; i < result.Length; i++)
                if (Array.IndexOf(chars, result[i]) >= 0) result[i] = replacement;
            return new string(result);
        }

        /// <summary>
        /// Tells whether a string looks like JSON: an object or an array.
        /// </summary>
        public static bool DetectIsJson(this string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return false;
            input = input.Trim();
            return (input.StartsWith("{") && input.EndsWith("}")) || (input.StartsWith("[") && input.EndsWith("]"));
        }

        /// <summary>
        /// Parses a JSON string into a value, and tells whether it could.
        /// </summary>
        public static bool TryParseJson<T>(this string json, out T value)
        {
            value = default;
            if (!json.DetectIsJson()) return false;
            try
            {
                value = JsonConvert.DeserializeObject<T>(json);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Makes an alias of a text: its letters and digits, each word but the first starting with an upper case
        /// letter; with <paramref name="camel"/> the first letter is lower case. An alias does not start with a digit.
        /// </summary>
        public static string ToSafeAlias(this string text, bool camel = false)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            var alias = new StringBuilder();
            var upperNext = false;
            foreach (var c in text.Trim())
            {
                if (!char.IsLetterOrDigit(c) || c > 127)
                {
                    upperNext = alias.Length > 0;
                    continue;
                }
                if (alias.Length == 0 && char.IsDigit(c)) continue;
                alias.Append(upperNext ? char.ToUpperInvariant(c) : c);
                upperNext = false;
            }
            if (camel && alias.Length > 0) alias[0] = char.ToLowerInvariant(alias[0]);
            return alias.ToString();
        }

        /// <summary>
        /// Gets the object type of a udi entity type.
        /// </summary>
        public static Models.UmbracoObjectTypes ToUmbracoObjectType(this string entityType)
            => Constants.UdiEntityType.ToUmbracoObjectType(entityType);

        /// <summary>
        /// Removes the leading occurrences of a string.
        /// </summary>
        public static string TrimStart(this string value, string forRemoving)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(forRemoving))
                return value;
            while (value.StartsWith(forRemoving, StringComparison.Ordinal))
                value = value.Substring(forRemoving.Length);
            return value;
        }

        /// <summary>
        /// Removes the trailing occurrences of a string.
        /// </summary>
        public static string TrimEnd(this string value, string forRemoving)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(forRemoving))
                return value;
            while (value.EndsWith(forRemoving, StringComparison.Ordinal))
                value = value.Substring(0, value.Length - forRemoving.Length);
            return value;
        }
    }
}
