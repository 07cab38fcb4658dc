/*
 * Adds progress reporting and an optional in-memory text log to work items. Each Report call sends
 * progress to the work context, writes to the core logger and appends to the text log. The text
 * log exists only while EnableLogging is true, and every AppendLog helper does nothing otherwise,
 * so Log is then empty. Schema mismatch exceptions are expanded into a multi-line summary before
 * being logged as errors.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Umbraco.Core.Logging;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Extensions;

namespace Umbraco.Deploy.Work
{
    public abstract class LoggingWorkItemBase : WorkItemBase, ILoggingWorkItem
    {
        protected LoggingWorkItemBase(ILogger logger)
        {
            Logger = logger;
        }

        protected LoggingWorkItemBase(ILogger logger, Guid id)
            : base(id)
        {
            Logger = logger;
        }

        public ILogger Logger { get; }

        /// <summary>
        /// Turning logging on keeps any existing buffer, so a repeated true assignment loses no
        /// text; turning it off discards everything collected so far.
        /// </summary>
        public bool EnableLogging
        {
            get { return LogBuilder != null; }
            set { LogBuilder = value ? (LogBuilder ?? new StringBuilder()) : null; }
        }

        public StringBuilder LogBuilder { get; private set; }

        public void AppendLog(string value)
        {
            LogBuilder?.Append(value);
        }

        public void AppendLog(string format, params object[] args)
        {
            LogBuilder?.AppendFormat(format, args);
        }

        public void AppendLogLine()
        {
            LogBuilder?.AppendLine();
        }

        public void AppendLogLine(string value)
        {
            LogBuilder?.AppendLine(value);
        }

        public void AppendLogLine(string format, params object[] args)
        {
            LogBuilder?.AppendFormat(format, args);
            LogBuilder?.AppendLine();
        }

        public string Log => LogBuilder?.ToString() ?? string.Empty;

        /// <summary>
        /// batchIndex is zero-based: batchIndex 0 with numberOfBatches 3 appends " (batch 1 of 3)".
        /// If either value is missing, the message is used as is.
        /// </summary>
        protected void Report(string message, int? batchIndex, int? numberOfBatches, int percent = -1)
        {
            var fullMessage = !batchIndex.HasValue || !numberOfBatches.HasValue
                ? message
                : message + string.Format(" (batch {0} of {1})", batchIndex + 1, numberOfBatches);

            Report(fullMessage, percent);
        }

        protected void Report(string message, int percent = -1,
            IEnumerable<SchemaMismatchException.MismatchDetails> mismatchList = null)
        {
            Context.Report(message, percent, mismatchList);
            Logger.Info(GetType(), message); // log core 'info'
            AppendLogLine(message);
        }

        /// <summary>
        /// Sends the plain message to the context without a mismatch list. For a
        /// SchemaMismatchException the core error log gets the formatted mismatches instead of the
        /// message, while the text log still gets the message.
        /// </summary>
        protected void Report(string message, Exception exception, int percent = -1)
        {
            Context.Report(message, percent);

            if (exception is SchemaMismatchException schemaMismatchException)
            {
                var logMessage = GetMismatchesAsLogMessage(schemaMismatchException.Mismatches);
                Logger.Error(GetType(), exception, "A schema mismatch exception was thrown during a deploy operation." + Environment.NewLine + Environment.NewLine + "{Mismatches}", logMessage);
            }
            else
            {
                Logger.Error(GetType(), exception, message); // log core 'error'
            }

            AppendLogLine(message);
        }

        /// <summary>
        /// Writes one header line per entity with its Udi, name and alias. It then writes one line
        /// per difference, made of the Title followed by " (Category)" and ": Text" when those are
        /// not blank, and adds a blank line after each entity.
        /// </summary>
        private string GetMismatchesAsLogMessage(IList<SchemaMismatchException.MismatchDetails> mismatches)
        {
            StringBuilder logOutput = new StringBuilder();
            foreach(var mismatchedEntity in mismatches)
            {
                logOutput.AppendFormat("{0} {1} with alias '{2}'", mismatchedEntity.Udi, mismatchedEntity.Name, mismatchedEntity.Alias);
                logOutput.AppendLine();
                foreach (var difference in mismatchedEntity.Differences)
                {
                    logOutput.Append(difference.Title);
                    if (!string.IsNullOrWhiteSpace(difference.Category))
                    {
                        logOutput.AppendFormat(" ({0})", difference.Category);
                    }

                    if (!string.IsNullOrWhiteSpace(difference.Text))
                    {
                        logOutput.AppendFormat(": {0}", difference.Text);
                    }
                    logOutput.AppendLine();
                }

                logOutput.AppendLine();
            }

            return logOutput.ToString();
        }

        protected void ReportTimer()
        {
            // The elapsed time goes only to the text log, not to the context or the core logger.
            AppendLogLine("(" + Timer.Elapsed.ToShortString() + ")");
        }
    }
}
