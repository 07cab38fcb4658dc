using System;

namespace Umbraco.Deploy.Exceptions
{
    /// <summary>
    /// Thrown when an environment cannot carry out a deploy operation, e.g. when an item that an
    /// artifact refers to does not exist.
    /// </summary>
    public class EnvironmentException : DeployException
    {
        public EnvironmentException(string message)
            : base(message)
        { }

        public EnvironmentException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
