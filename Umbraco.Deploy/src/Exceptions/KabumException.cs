using System.Collections.Generic;
using Umbraco.Core;

namespace Umbraco.Deploy.Exceptions
{
    /// <summary>
    /// Thrown on purpose when the item that the Kabum setting names is processed, to test failure handling.
    /// </summary>
    public class KabumException : DeployException
    {
        public KabumException(Udi udi, string message)
            : base(message)
        {
            Udi = udi;
        }

        /// <summary>
        /// Gets the udi of the item.
        /// </summary>
        public Udi Udi { get; }

        public override void AddCustomProperties(Dictionary<string, object> error)
        {
            base.AddCustomProperties(error);
            error["Udi"] = Udi?.ToString();
        }
    }
}
