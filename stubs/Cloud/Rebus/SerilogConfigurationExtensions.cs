// Stand-in for the Serilog logging of the message bus (the Rebus.Serilog package, not to be had here):
// the bus writes its log through the given Serilog logger.
using System;
using Rebus.Logging;

namespace Rebus.Config
{
    public static class SerilogConfigurationExtensions
    {
        /// <summary>
        /// Makes the bus log through <paramref name="logger"/>.
        /// </summary>
        public static void Serilog(this RebusLoggingConfigurer configurer, Serilog.ILogger logger)
        {
            if (logger == null)
            {
                throw new ArgumentNullException(nameof(logger));
            }

            configurer.Use(new SerilogLoggerFactory(logger));
        }

        private class SerilogLoggerFactory : AbstractRebusLoggerFactory
        {
            private readonly Serilog.ILogger _logger;

            public SerilogLoggerFactory(Serilog.ILogger logger) => _logger = logger;

            protected override ILog GetLogger(Type type) => new SerilogLog(_logger.ForContext(type));
        }

        /// <summary>
        /// The bus' message templates and arguments are handed to Serilog as they are.
        /// </summary>
        private class SerilogLog : ILog
        {
            private readonly Serilog.ILogger _logger;

            public SerilogLog(Serilog.ILogger logger) => _logger = logger;

            public void Debug(string message, params object[] objs) => _logger.Debug(message, objs);

            public void Info(string message, params object[] objs) => _logger.Information(message, objs);

            public void Warn(string message, params object[] objs) => _logger.Warning(message, objs);

            public void Warn(Exception exception, string message, params object[] objs) => _logger.Warning(exception, message, objs);

            public void Error(string message, params object[] objs) => _logger.Error(message, objs);

            public void Error(Exception exception, string message, params object[] objs) => _logger.Error(exception, message, objs);
        }
    }
}
