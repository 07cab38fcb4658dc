// Stand-in for the host CMS: the logger, writing plain text lines to a file or a text writer.
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Hosting;
using Umbraco.Core.IO;

namespace Umbraco.Core.Logging
{
    /// <summary>
    /// Writes each message as a line of text ("time [LEVEL] Type: message"), followed by the exception if any,
    /// to a file (appended) or to a text writer (the console by default).
    /// </summary>
    public class HostLogger : ILogger
    {
        private static readonly Regex Hole = new Regex(@"\{\{|\}\}|\{[@$]?([A-Za-z0-9_\.]+)(?:[,:][^}]*)?\}", RegexOptions.Compiled);
        private readonly object _locko = new object();
        private readonly string _filePath;
        private readonly TextWriter _writer;

        /// <summary>
        /// Creates a logger that writes to ~/App_Data/Logs/host.txt when the site is hosted, else to the console.
        /// </summary>
        public HostLogger()
        {
            if (HostingEnvironment.IsHosted)
            {
                _filePath = IOHelper.MapPath("~/App_Data/Logs/host.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
            }
            else
                _writer = Console.Out;
        }

        /// <summary>
        /// Creates a logger that writes to a text writer.
        /// </summary>
        public HostLogger(TextWriter writer)
        {
            _writer = writer ?? throw new ArgumentNullException(nameof(writer));
        }

        /// <summary>
        /// Creates a logger that appends to a file, creating its folder.
        /// </summary>
        public HostLogger(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentNullException(nameof(filePath));
            _filePath = filePath;
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        }

        /// <summary>
        /// Gets the path of the file the logger writes to, or null.
        /// </summary>
        public string FilePath => _filePath;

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

        /// <summary>
        /// Fills the holes of a message template with property values, in order.
        /// </summary>
        public static string Render(string messageTemplate, object[] propertyValues)
        {
            if (messageTemplate == null) return string.Empty;
            var i = 0;
            return Hole.Replace(messageTemplate, m =>
            {
                if (m.Value == "{{") return "{";
                if (m.Value == "}}") return "}";
                if (propertyValues == null || i >= propertyValues.Length) return m.Value;
                var value = propertyValues[i++];
                return value?.ToString() ?? "null";
            });
        }

        private void Write(string level, Type reporting, Exception exception, string messageTemplate, object[] propertyValues)
        {
            var text = new StringBuilder();
            text.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            text.Append(" [").Append(level).Append("] ");
            text.Append(reporting?.Name ?? "-").Append(": ");
            text.Append(Render(messageTemplate, propertyValues));
            if (exception != null) text.AppendLine().Append(exception);

            lock (_locko)
            {
                if (_filePath != null)
                    File.AppendAllText(_filePath, text + Environment.NewLine);
                else
                {
                    _writer.WriteLine(text.ToString());
                    _writer.Flush();
                }
            }
        }
    }
}
