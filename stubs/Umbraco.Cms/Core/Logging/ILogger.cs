// Stand-in for the host CMS: the logger.
using System;

namespace Umbraco.Core.Logging
{
    /// <summary>
    /// Logs messages. Messages are templates whose holes ({name}) are filled, in order, by the property values.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Umbraco's logger also has Fatal and Verbose levels, and overloads without property
        /// values, which this stub leaves out.
        /// </summary>
        void Error(Type reporting, Exception exception, string messageTemplate, params object[] propertyValues);

        void Error(Type reporting, string messageTemplate, params object[] propertyValues);

        void Warn(Type reporting, string messageTemplate, params object[] propertyValues);

        void Warn(Type reporting, Exception exception, string messageTemplate, params object[] propertyValues);

        void Info(Type reporting, string messageTemplate, params object[] propertyValues);

        void Debug(Type reporting, string messageTemplate, params object[] propertyValues);
    }

    /// <summary>
    /// The logger methods typed by the reporting type.
    /// </summary>
    public static class LoggerExtensions
    {
        public static void Error<T>(this ILogger logger, Exception exception, string messageTemplate, params object[] propertyValues)
            => logger.Error(typeof(T), exception, messageTemplate, propertyValues);

        public static void Error<T>(this ILogger logger, string messageTemplate, params object[] propertyValues)
            => logger.Error(typeof(T), messageTemplate, propertyValues);

        public static void Warn<T>(this ILogger logger, string messageTemplate, params object[] propertyValues)
            => logger.Warn(typeof(T), messageTemplate, propertyValues);

        public static void Warn<T>(this ILogger logger, Exception exception, string messageTemplate, params object[] propertyValues)
            => logger.Warn(typeof(T), exception, messageTemplate, propertyValues);

        public static void Info<T>(this ILogger logger, string messageTemplate, params object[] propertyValues)
            => logger.Info(typeof(T), messageTemplate, propertyValues);

        public static void Debug<T>(this ILogger logger, string messageTemplate, params object[] propertyValues)
            => logger.Debug(typeof(T), messageTemplate, propertyValues);
    }
}
