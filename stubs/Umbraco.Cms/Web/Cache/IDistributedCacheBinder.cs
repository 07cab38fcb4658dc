// Stand-in for the host CMS: refreshes the host's caches for the events of a completed scope.
using System.Collections.Generic;
using Umbraco.Core.Events;

namespace Umbraco.Web.Cache
{
    /// <summary>
    /// Refreshes the host's (distributed) caches for service events.
    /// </summary>
    public interface IDistributedCacheBinder
    {
        /// <summary>
        /// Handles the events raised within a scope, refreshing the caches that they touch.
        /// </summary>
        void HandleEvents(IEnumerable<IEventDefinition> events);
    }
}
