using System;

namespace Umbraco.Deploy.Exceptions
{
    /// <summary>
    /// The base class of the exceptions that report a failed call to a remote environment.
    /// </summary>
    public abstract class RemoteApiExceptionBase : Exception
    {
        protected RemoteApiExceptionBase(string message)
            : base(message)
        { }

        protected RemoteApiExceptionBase(string message, string text)
            : base(message)
        {
            Text = text;
        }

        protected RemoteApiExceptionBase(string message, Exception innerException)
            : base(message, innerException)
        { }

        /// <summary>
        /// Gets the raw text of the remote response, when it could not be read as an error model.
        /// </summary>
        public string Text { get; }
    }
}
