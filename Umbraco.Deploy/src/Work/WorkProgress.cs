/*
 * Takes a snapshot of a work item for reporting: id, status, type, comment, percent and exception,
 * plus a log for items that implement ILoggingWorkItem once they reach a finished status. When
 * such an item has an exception, the log starts with a short summary from GetShortExceptions,
 * innermost messages first, with any UDIs named by remote artifact errors. AppendException writes
 * full, indented traces into the item's log builder. Heartbeat reports carry only id, status and
 * type, and AppendMismatchList can later switch the status to Mismatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Umbraco.Core;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Mvc;

namespace Umbraco.Deploy.Work
{
    /// <summary>
    /// Represents progress report for a <see cref="IWorkItem"/>.
    /// </summary>

    public class WorkProgress : IWorkProgressReport
    {
        private WorkProgress(IWorkItem work, bool heartbeatOnly)
        {
            // Since false throws, this constructor only ever builds heartbeats; Comment, Percent,
            // Exception and Log keep their defaults.
            if (heartbeatOnly == false) // dumb but ensures that heartbeatOnly is used  // ReSharper disable once HeuristicUnreachableCode
                throw new NotSupportedException("heartbeat only");

            IsHeartbeat = true;
            Id = work.Id;
            Status = work.Status;
            Type = work.GetType();
        }

        private WorkProgress(IWorkItem work)
        {
            Id = work.Id;
            Status = work.Status;
            // A null comment is reported as an empty string.
            Comment = work.Comment ?? string.Empty;
            Percent = work.Percent;
            Exception = work.Exception;
            Type = work.GetType();

            // Items that do not log get no Log at all.
            if (!(work is ILoggingWorkItem loggableWorkItem))
                return;

            switch (Status)
            {
                // Only these statuses build a log; for any other status, Log stays null even on a
                // logging item.
                case WorkStatus.Success:
                case WorkStatus.Completed:
                case WorkStatus.Mismatch:
                case WorkStatus.Failed:
                case WorkStatus.Cancelled:
                    {
                        StringBuilder exceptionText = null;
                        var fullText = loggableWorkItem.LogBuilder;

                        try
                        {
                            if (work.Exception != null)
                            {
                                // Logging is switched on and LogBuilder is read again before
                                // writing, so the exception details go into the builder obtained
                                // with logging enabled.
                                loggableWorkItem.EnableLogging = true;
                                fullText = loggableWorkItem.LogBuilder;

                                var exceptions = new List<string>();
                                var udis = new List<Udi>();
                                GetShortExceptions(work.Exception, exceptions, udis);

                                // use a text builder for the 'short' version
                                exceptionText = new StringBuilder();
                                exceptionText.AppendLine("-- EXCEPTION ---------------------------------------------------");
                                exceptionText.AppendLine(" (proper exception traces at the end of this log)");
                                // Collection runs outer to inner, so reversing puts the innermost
                                // cause first. For example, a wrapper around a RemoteApiException
                                // whose error has two frames reads: second frame, first frame, the
                                // RemoteApiException, the wrapper.
                                exceptions.Reverse();
                                foreach (var text in exceptions)
                                    exceptionText.AppendLine(text);
                                if (udis.Count > 0)
                                {
                                    exceptionText.AppendLine("-- UDIS --------------------------------------------------------");
                                    foreach (var udi in udis)
                                    {
                                        exceptionText.AppendLine($"<{udi}>");
                                    }
                                }
                                exceptionText.AppendLine("----------------------------------------------------------------");
                                exceptionText.AppendLine();

                                // on 'fullText', use a recursive method to add each exception in its entirety
                                fullText.AppendLine("EXCEPTION:");
                                fullText.AppendLine();
                                AppendException(work.Exception, fullText);
                            }
                        }
                        catch
                        {
                            // Any failure while building the text only marks the log; fullText may
                            // be null here, and a partly built summary is still prepended below.
                            fullText?.AppendLine("(INTERNAL ERROR)");
                        }

                        // The summary goes before the item's own Log text; without an exception,
                        // Log is the item's log unchanged.
                        Log = exceptionText != null ? exceptionText + loggableWorkItem.Log : loggableWorkItem.Log;
                        break;
                    }
            }
        }

        /// <summary>
        /// Builds the one-entry-per-exception overview. A RemoteApiException contributes one entry
        /// per frame of its remote error chain instead of following its local InnerException;
        /// aggregates recurse into every inner exception, and other exceptions into their single
        /// inner one.
        /// </summary>
        private static void GetShortExceptions(Exception e, List<string> list, List<Udi> udis)
        {
            list.Add(e.GetType().FullName + ": " + e.Message);

            if (e is RemoteApiException remoteException)
            {
                for (var inner = remoteException.Error; inner != null; inner = inner.InnerException)
                {
                    var text = inner.ExceptionType + ": " + inner.ExceptionMessage;
                    // The generic remote message adds nothing, so it is left out; any other
                    // message goes on a second line.
                    if (inner.Message != "An error has occurred.")
                        text += Environment.NewLine + " " + inner.Message;
                    if (string.IsNullOrWhiteSpace(inner.MessageDetail) == false)
                        text += " (" + inner.MessageDetail + ")";
                    // For remote ProcessArtifactException frames whose Extra holds a parseable
                    // Udi, the UDI is named on the entry and collected for the separate UDI
                    // section.
                    if (inner.ExceptionType == typeof(ProcessArtifactException).FullName && inner.Extra != null
                        && inner.Extra.TryGetValue("Udi", out var udiToken) && Udi.TryParse(udiToken.ToString(), out var udi))
                    {
                        text += Environment.NewLine + " On: <" + udi + ">";
                        udis.Add(udi);
                    }

                    list.Add(text);
                }
            }
            else if (e is AggregateException aggregateException)
            {
                // point is to provide an overview
                // details are filled later on
                foreach (var inner in aggregateException.InnerExceptions)
                    GetShortExceptions(inner, list, udis);
            }
            else if (e.InnerException != null)
            {
                // point is to provide an overview
                // details are filled later on
                GetShortExceptions(e.InnerException, list, udis);
            }
        }

        /// <summary>
        /// Writes each exception with its stack trace and indents nested ones one more tab per
        /// level. Newlines in the trace are replaced with newline plus tabs, so every trace line
        /// sits at the exception's depth; an aggregate's inner exceptions are written one tab
        /// deeper than the aggregate.
        /// </summary>
        private static void AppendException(Exception e, StringBuilder text, string tabs = "")
        {
            text.AppendLine(tabs + e.GetType().FullName + ": " + e.Message);
            text.AppendLine(tabs + e.StackTrace?.Replace("\n", "\n" + tabs));
            text.AppendLine();

            if (e is RemoteApiExceptionBase remoteBaseException)
            {
                text.AppendLine(tabs + "REMOTE:");

                // Raw Text, when present, is written instead of the structured error chain.
                if (remoteBaseException.Text != null)
                {
                    text.AppendLine(tabs + "TEXT: " + remoteBaseException.Text);
                }
                else if (remoteBaseException is RemoteApiException remoteException)
                {
                    var inner = remoteException.Error;
                    var indent = string.Empty;
                    for (; inner != null; inner = inner.InnerException)
                    {
                        text.AppendLine(tabs + indent + inner.ExceptionType + ": " + inner.ExceptionMessage);
                        // Only the first remote frame has no prefix; every later frame gets an
                        // arrow to show it is nested.
                        if (indent == string.Empty)
                            indent = "--> ";
                        if (inner.Message != "An error has occurred.")
                            text.Append(tabs + inner.Message);
                        if (string.IsNullOrWhiteSpace(inner.MessageDetail) == false)
                            text.Append(" (" + inner.MessageDetail + ")");
                        text.AppendLine();
                        text.AppendLine(tabs + inner.StackTrace?.Replace("\n", "\n" + tabs));
                    }
                }
            }
            else if (e is AggregateException aggregateException)
            {
                text.AppendLine(tabs + "AGGREGATE:");
                foreach (var inner in aggregateException.InnerExceptions)
                    AppendException(inner, text, tabs + "\t");
            }
            else if (e.InnerException != null)
            {
                text.AppendLine(tabs + "INNER:");
                AppendException(e.InnerException, text, tabs + "\t");
            }
        }

        /// <summary>
        /// Gets a new work progress reports for a work.
        /// </summary>
        /// <param name="work">The work.</param>
        /// <returns>work progress report.</returns>
        public static WorkProgress For(IWorkItem work)
        {
            return new WorkProgress(work);
        }

        public static WorkProgress Heartbeat(IWorkItem work)
        {
            return new WorkProgress(work, true);
        }

        /// <summary>
        /// The only change after construction: it replaces the status copied from the work with
        /// Mismatch and attaches the details, leaving Log as built.
        /// </summary>
        public void AppendMismatchList(IEnumerable<SchemaMismatchException.MismatchDetails> mismatches)
        {
            Status = WorkStatus.Mismatch;
            MismatchList = mismatches;
        }

        public bool IsHeartbeat { get; }
        public Guid Id { get; }
        public WorkStatus Status { get; private set; }
        public string Comment { get; }
        public int Percent { get; }
        public Exception Exception { get; }
        public Type Type { get; }
        public string Log { get; }
        public IEnumerable<SchemaMismatchException.MismatchDetails> MismatchList { get;  private set;}
    }
}
