// Stand-in for the host CMS: base of the CMS's and plugins' Web API controllers.
using System.Web.Http;
using Umbraco.Core.Cache;
using Umbraco.Core.Composing;
using Umbraco.Core.Logging;
using Umbraco.Core.Services;
using Umbraco.Web.Security;

namespace Umbraco.Web.WebApi
{
    /// <summary>
    /// Base of the API controllers routed by the host (<c>{umbraco}/api/{controller}/{action}</c>,
    /// or under their plugin area). The controllers are built by the container; the host's
    /// services are taken from it.
    /// </summary>
    public abstract class UmbracoApiController : ApiController
    {
        private WebSecurity _security;

        /// <summary>Gets the logger.</summary>
        public ILogger Logger => Current.Logger;

        /// <summary>Gets the host's services.</summary>
        public ServiceContext Services => Current.Services;

        /// <summary>Gets the host's caches.</summary>
        public AppCaches AppCaches => Current.Factory.GetInstance<AppCaches>();

        /// <summary>Gets the back-office security of the request.</summary>
        public WebSecurity Security => _security ?? (_security = BackOfficeSecurity.Get(Request));
    }
}
