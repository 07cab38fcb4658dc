using System;

namespace Umbraco.Deploy.Exceptions
{
    /// <summary>
    /// Extraction exception such as thrown when an artifact cannot be properly extracted from its XML form.
    /// </summary>
    [Obsolete("This is not used anywhere and should probably be removed")]
    public class ExtractionException : DeployException
    {
        /// <summary>
        /// Both constructors only forward to DeployException. This type adds no state of its own.
        /// </summary>
        public ExtractionException(string message)
            : base(message)
        { }

        public ExtractionException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
