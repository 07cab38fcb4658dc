// Stand-in for the host CMS: a logger that also times operations.
using System;
using System.Diagnostics;

namespace Umbraco.Core.Logging
{
    /// <summary>
    /// A logger that can also time operations.
    /// </summary>
    public interface IProfilingLogger : ILogger
    {
        /// <summary>
        /// Logs the start of an operation, and its end with its duration when the returned object is disposed.
        /// </summary>
        IDisposable TraceDuration<T>(string startMessage);
    }

    /// <summary>
    /// A profiling logger over a logger: durations are logged at the info level.
    /// </summary>
    public class ProfilingLogger : IProfilingLogger
    {
        public ProfilingLogger(ILogger logger)
        {
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Gets the inner logger.
        /// </summary>
        public ILogger Logger { get; }

        public IDisposable TraceDuration<T>(string startMessage) => new DisposableTimer(Logger, typeof(T), startMessage);

        public void Error(Type reporting, Exception exception, string messageTemplate, params object[] propertyValues)
            => Logger.Error(reporting, exception, messageTemplate, propertyValues);

        public void Error(Type reporting, string messageTemplate, params object[] propertyValues)
            => Logger.Error(reporting, messageTemplate, propertyValues);

        public void Warn(Type reporting, string messageTemplate, params object[] propertyValues)
            => Logger.Warn(reporting, messageTemplate, propertyValues);

        public void Warn(Type reporting, Exception exception, string messageTemplate, params object[] propertyValues)
            => Logger.Warn(reporting, exception, messageTemplate, propertyValues);

        public void Info(Type reporting, string messageTemplate, params object[] propertyValues)
            => Logger.Info(reporting, messageTemplate, propertyValues);

        public void Debug(Type reporting, string messageTemplate, params object[] propertyValues)
            => Logger.Debug(reporting, messageTemplate, propertyValues);

        private sealed class DisposableTimer : IDisposable
        {
            private readonly ILogger _logger;
            private readonly Type _reporting;
            private readonly string _message;
            private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
            private bool _disposed;

            public DisposableTimer(ILogger logger, Type reporting, string message)
            {
                _logger = logger;
                _reporting = reporting;
                _message = message;
                _logger.Info(reporting, "{StartMessage} [Timing started]", message);
            }

            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                _stopwatch.Stop();
                _logger.Info(_reporting, "{StartMessage} [Timing completed in {Duration}ms]", _message, _stopwatch.ElapsedMilliseconds);
            }
        }
    }
}
