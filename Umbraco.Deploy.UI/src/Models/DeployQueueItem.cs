/*
 * Pairs a name with a range and exposes the range's identifier.
 */
using Umbraco.Core;

namespace Umbraco.Deploy.UI.Models
{
    internal class DeployQueueItem
    {
        public string Name { get; set; }

        public UdiRange Range { get; set; }

        /// <summary>
        /// Throws if Range is null.
        /// </summary>
        public Udi Udi => Range.Udi;
    }
}
