using System;
using System.Collections.Generic;
using Umbraco.Core;

namespace Umbraco.Deploy.Exceptions
{
    /// <summary>
    /// Thrown when processing an artifact fails; names the artifact's udi.
    /// </summary>
    public class ProcessArtifactException : DeployException
    {
        public ProcessArtifactException(Udi udi, string message, Exception innerException)
            : base(message, innerException)
        {
            Udi = udi;
        }

        /// <summary>
        /// Gets the udi of the artifact that failed.
        /// </summary>
        public Udi Udi { get; }

        public override void AddCustomProperties(Dictionary<string, object> error)
        {
            base.AddCustomProperties(error);
            error["Udi"] = Udi?.ToString();
        }
    }
}
