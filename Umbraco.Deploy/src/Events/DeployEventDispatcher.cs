using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Events;
using Umbraco.Web.Cache;

namespace Umbraco.Deploy.Events
{
    /// <summary>
    /// The event dispatcher of the deploy scopes: cancelable events are raised at once, the others
    /// are queued until the scope exits; when it completes, the signature service and the cache
    /// binder handle them in one batch, instead of the handlers of each event.
    /// </summary>
    /// <remarks>
    /// <para>When the scope does not complete, the events are dropped: nothing they report has
    /// happened.</para>
    /// </remarks>
    internal class DeployEventDispatcher : QueuingEventDispatcherBase
    {
        private readonly ISignatureService _signatureService;
        private readonly IDistributedCacheBinder _distributedCacheBinder;

        public DeployEventDispatcher(ISignatureService signatureService, IDistributedCacheBinder distributedCacheBinder)
        {
            _signatureService = signatureService;
            _distributedCacheBinder = distributedCacheBinder;
        }

        protected override void ScopeExitCompleted(IEnumerable<IEventDefinition> events)
        {
            var list = events.ToList();
            if (list.Count == 0)
                return;

            _signatureService?.HandleEvents(list);
            _distributedCacheBinder?.HandleEvents(list);
        }
    }
}
