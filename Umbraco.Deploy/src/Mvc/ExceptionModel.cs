using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Umbraco.Deploy.Exceptions;


namespace Umbraco.Deploy.Mvc
{
    /// <summary>
    /// This is the client-side form of the HttpError body. Unknown keys, such as custom properties,
    /// end up in Extra.
    /// </summary>
    public class ExceptionModel
    {
        /// <summary>
        /// An actual message, natural language, localized
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Validation errors
        /// </summary>
        public ExceptionModel ModelState { get; set; }

        /// <summary>
        /// Folks shouldn't know about this message
        /// </summary>
        public string MessageDetail { get; set; }

        /// <summary>
        /// Folks shouldn't know about this message
        /// </summary>
        public string ExceptionMessage { get; set; }

        /// <summary>
        /// Folks shouldn't know about this message
        /// </summary>
        public string ExceptionType { get; set; }

        /// <summary>
        /// Folks shouldn't know about this message
        /// </summary>
        public string StackTrace { get; set; }

        /// <summary>
        /// The inner exception
        /// </summary>
        public ExceptionModel InnerException { get; set; }

        /// <summary>
        /// Allow additional custom properties to be passed back
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> Extra { get; set; }

        public string EnvironmentName { get; set; }

        /// <summary>
        /// Null in gives null out. A RemoteApiException returns its received error model as is
        /// instead of wrapping it.
        /// </summary>
        public static ExceptionModel Create(Exception exception)
        {
            if (exception == null)
            {
                return null;
            }

            if (exception is RemoteApiException rapiex)
            {
                return rapiex.Error;
            }

            Dictionary<string, JToken> serializedExtra = null;
            if (exception is IExceptionHasCustomProperties hasCustomProperties)
            {
                var extra = new Dictionary<string, object>();
                // The custom properties are first collected as objects, then turned into JTokens
                // so they match the Extra type. A null value becomes a JSON null token.
                hasCustomProperties.AddCustomProperties(extra);
                serializedExtra = new Dictionary<string, JToken>();
                foreach (var kvp in extra)
                {
                    serializedExtra[kvp.Key] = kvp.Value == null ? JValue.CreateNull() : JToken.FromObject(kvp.Value);
                }
            }

            return new ExceptionModel
            {
                Message = exception.Message,
                ExceptionMessage = exception.Message,
                ExceptionType = exception.GetType().ToString(),
                StackTrace = exception.StackTrace,
                InnerException = exception.InnerException == null ? null : Create(exception.InnerException),
                Extra = serializedExtra
            };
        }

        /// <summary>
        /// Gives a readable dump of the whole chain: type and message, extra values, stack trace,
        /// then each inner exception indented one more tab.
        /// </summary>
        public string ToLongString()
        {
            var text = new StringBuilder();
            AppendException(this, text);
            return text.ToString();
        }

        private static void AppendException(ExceptionModel e, StringBuilder text, string tabs = "")
        {
            text.AppendLine($"{tabs}{e.ExceptionType}: {e.ExceptionMessage}");
            if (!(e.Extra is null))
            {
                foreach (KeyValuePair<string, JToken> pair in e.Extra)
                {
                    text.AppendLine($"{tabs}\t{pair.Key}: {pair.Value?.ToString()}");
                }
            }

            // Tabs are inserted after each newline, so the lines of the stack trace line up with
            // the current nesting level.
            text.AppendLine($"{tabs}{e.StackTrace?.Replace("\n", "\n" + tabs)}");
            text.AppendLine();
            if (!(e.InnerException is null))
            {
                text.AppendLine($"{tabs}INNER:");
                AppendException(e.InnerException, text, tabs + "\t");
            }
        }
    }
}
