using System;
using System.Collections.Generic;

namespace Umbraco.Deploy.Exceptions
{
    /// <summary>
    /// The base class of the exceptions that deploy raises on purpose.
    /// </summary>
    public class DeployException : Exception, IExceptionHasCustomProperties
    {
        public DeployException(string message)
            : base(message)
        { }

        public DeployException(string message, Exception innerException)
            : base(message, innerException)
        { }

        /// <summary>
        /// Adds the exception's own entries to an error dictionary; the base class has none.
        /// </summary>
        public virtual void AddCustomProperties(Dictionary<string, object> error)
        { }
    }
}
