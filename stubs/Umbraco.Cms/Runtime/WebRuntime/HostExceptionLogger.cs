// Stand-in for the host CMS: logs the errors of the API controllers.
using System.Web.Http.ExceptionHandling;
using Umbraco.Core.Logging;

namespace Umbraco.Web.Runtime
{
    /// <summary>
    /// Writes the unhandled errors of the API controllers to the host's log.
    /// </summary>
    internal class HostExceptionLogger : ExceptionLogger
    {
        private readonly ILogger _logger;

        public HostExceptionLogger(ILogger logger)
        {
            _logger = logger;
        }

        public override void Log(ExceptionLoggerContext context)
        {
            _logger.Error<HostExceptionLogger>(context.Exception, "Unhandled error in {Method} {Uri}.", context.Request?.Method, context.Request?.RequestUri);
        }
    }
}
