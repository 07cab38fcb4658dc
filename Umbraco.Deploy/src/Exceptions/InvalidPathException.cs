using System;
using System.Collections.Generic;

namespace Umbraco.Deploy.Exceptions
{
    /// <summary>
    /// Thrown when an entity cannot be saved because of an invalid file path.
    /// </summary>
    public class InvalidPathException : EnvironmentException
    {
        public InvalidPathException(string message, Exception innerException)
            : base(message, innerException)
        { }

        /// <summary>
        /// Gets or sets a value indicating whether the message can be shown as is to a back office user.
        /// </summary>
        public bool HasMeaningForUi { get; set; }

        public override void AddCustomProperties(Dictionary<string, object> error)
        {
            base.AddCustomProperties(error);
            error["HasMeaningForUi"] = HasMeaningForUi;
        }
    }
}
