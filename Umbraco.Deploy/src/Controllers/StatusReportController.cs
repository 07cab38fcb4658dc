using System.Threading.Tasks;
using System.Web.Http;
using Umbraco.Core.Composing;
using Umbraco.Web.WebApi;
using Umbraco.Deploy.Authentication;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Work;

namespace Umbraco.Deploy.Controllers
{
    /// <summary>
    /// The overrides on this routed controller only add bearer-token authorization to the base
    /// actions.
    /// </summary>
    [Web.Mvc.PluginController("UmbracoDeploy")]
    public class StatusReportController : StatusReportControllerBase
    {        
        // Ctor so we can use IoC
        public StatusReportController(CurrentEnvironment currentEnvironment, IFactory factory)
            : base(currentEnvironment, factory)
        {
            // nothing
        }
        /// <summary>
        /// An API method for getting the current work progress, this will just return the last one queued.
        /// </summary>
        /// <returns></returns>
        [BearerTokenAuthorize]
        public override Task<IWorkProgressReport> GetCurrent()
        {
            // This passes through to the base class, which asks for Guid.Empty.
            return base.GetCurrent();
        }

        /// <summary>
        /// An API method for getting the specified work progress
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [BearerTokenAuthorize]
        public override Task<IWorkProgressReport> Get(System.Guid id)
        {
            // The licence check and the not-found handling both stay in the base class.
            return base.Get(id);
        }
    }
}
