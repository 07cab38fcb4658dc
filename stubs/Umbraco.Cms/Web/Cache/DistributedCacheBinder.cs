// Stand-in for the host CMS: the cache binder. The stand-in host keeps no cache of entities (its published content is
// read from the content service, and its services read their tables), so the events of a scope leave nothing to
// refresh.
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Events;
using Umbraco.Core.Logging;

namespace Umbraco.Web.Cache
{
    /// <summary>
    /// Handles the events of a completed scope for the host's caches; the stand-in host has no entity cache, so it
    /// only logs how many events it was given.
    /// </summary>
    public class DistributedCacheBinder : IDistributedCacheBinder
    {
        private readonly ILogger _logger;

        public DistributedCacheBinder(ILogger logger)
        {
            _logger = logger;
        }

        public void HandleEvents(IEnumerable<IEventDefinition> events)
        {
            _logger.Debug<DistributedCacheBinder>("Handled {EventCount} events; the host keeps no entity cache to refresh.", events?.Count() ?? 0);
        }
    }
}
