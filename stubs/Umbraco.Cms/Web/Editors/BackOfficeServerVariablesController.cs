// Stand-in for the host CMS: the server variables that the back office gives its client.
using System.Collections.Generic;
using System.Web.Http;
using Umbraco.Web.JavaScript;

namespace Umbraco.Web.Editors
{
    /// <summary>
    /// Gives the back-office client the host's server variables, after the plugins have added theirs.
    /// </summary>
    public class BackOfficeServerVariablesController : UmbracoAuthorizedJsonController
    {
        [HttpGet]
        public Dictionary<string, object> GetServerVariables()
        {
            return ServerVariablesParser.Parse(new Dictionary<string, object>
            {
                { "umbracoUrls", new Dictionary<string, object>() }
            });
        }
    }
}
