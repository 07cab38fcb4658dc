using System.Net;
using Umbraco.Deploy.Mvc;

namespace Umbraco.Deploy.Exceptions
{
    /// <summary>
    /// Reports an error returned by a remote environment: either its error model, or the raw text of its response.
    /// </summary>
    public class RemoteApiException : RemoteApiExceptionBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteApiException"/> class with the error model that the remote environment returned.
        /// </summary>
        public RemoteApiException(HttpStatusCode statusCode, ExceptionModel error)
            : base(CreateMessage(statusCode, error?.ExceptionMessage ?? error?.Message))
        {
            StatusCode = statusCode;
            Error = error;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteApiException"/> class with the raw text of the remote response.
        /// </summary>
        public RemoteApiException(HttpStatusCode statusCode, string text)
            : base(CreateMessage(statusCode, null), text)
        {
            StatusCode = statusCode;
        }

        /// <summary>
        /// Gets the status code of the remote response.
        /// </summary>
        public HttpStatusCode StatusCode { get; }

        /// <summary>
        /// Gets the error model returned by the remote environment, or null.
        /// </summary>
        public ExceptionModel Error { get; }

        private static string CreateMessage(HttpStatusCode statusCode, string remoteMessage)
        {
            var message = $"The remote API has returned an error ({(int) statusCode} {statusCode}).";
            return string.IsNullOrWhiteSpace(remoteMessage) ? message : message + " " + remoteMessage;
        }
    }
}
