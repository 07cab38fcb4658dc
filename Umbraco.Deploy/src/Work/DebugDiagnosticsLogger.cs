/*
 * Writes each log call as one Debug line holding the level, the reporting type's name and the
 * message. The message template's holes are filled with the values by position, and when an
 * exception is given, its text follows on the next line.
 */
using System;
using System.Text.RegularExpressions;
using Umbraco.Core.Logging;

namespace Umbraco.Deploy.Work
{
    /// <summary>
    /// A logger that writes to <see cref="System.Diagnostics.Debug"/>, for running work outside of a site (tests).
    /// </summary>
    internal class DebugDiagnosticsLogger : ILogger
    {
        /// <summary>
        /// Matches a brace pair with no brace inside, such as {Name} or {0}; only the order of the
        /// holes matters, never their text.
        /// </summary>
        private static readonly Regex Holes = new Regex(@"\{[^{}]+\}", RegexOptions.Compiled);

        public void Error(Type reporting, Exception exception, string messageTemplate, params object[] propertyValues)
            => Write("ERROR", reporting, exception, messageTemplate, propertyValues);

        public void Error(Type reporting, string messageTemplate, params object[] propertyValues)
            => Write("ERROR", reporting, null, messageTemplate, propertyValues);

        public void Warn(Type reporting, string messageTemplate, params object[] propertyValues)
            => Write("WARN", reporting, null, messageTemplate, propertyValues);

        public void Warn(Type reporting, Exception exception, string messageTemplate, params object[] propertyValues)
            => Write("WARN", reporting, exception, messageTemplate, propertyValues);

        public void Info(Type reporting, string messageTemplate, params object[] propertyValues)
            => Write("INFO", reporting, null, messageTemplate, propertyValues);

        public void Debug(Type reporting, string messageTemplate, params object[] propertyValues)
            => Write("DEBUG", reporting, null, messageTemplate, propertyValues);

        private static void Write(string level, Type reporting, Exception exception, string messageTemplate, object[] propertyValues)
        {
            var message = Format(messageTemplate, propertyValues);
            // A null reporting type leaves the brackets empty.
            System.Diagnostics.Debug.WriteLine($"{level} [{reporting?.Name}] {message}");
            if (exception != null)
                System.Diagnostics.Debug.WriteLine(exception.ToString());
        }

        // fills the holes of the template, in order, with the values; holes without a value are kept
        private static string Format(string messageTemplate, object[] propertyValues)
        {
            // With no template or no values, the template is returned untouched, holes and all.
            if (string.IsNullOrEmpty(messageTemplate) || propertyValues == null || propertyValues.Length == 0)
                return messageTemplate;

            var index = 0;
            // The counter moves only when a value is used, so values fill holes left to right:
            // "Saved {Count} items for {User}" with the single value 3 gives "Saved 3 items for
            // {User}", and a null value prints as null.
            return Holes.Replace(messageTemplate, match => index < propertyValues.Length
                ? propertyValues[index++]?.ToString() ?? "null"
                : match.Value);
        }
    }
}
