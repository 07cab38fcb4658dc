/*
 * Serves tree nodes for a dialog by asking a remote Umbraco workspace for one of its entity trees
 * and turning the reply into local tree nodes. The workspace URL comes from the query string, and
 * the local session endpoint path is appended to it to form the absolute URI of the remote
 * environment. The entity type fixed by each subclass selects which tree is fetched, and no
 * context menu is offered for any node.
 */
using System.Linq;
using System.Net.Http.Formatting;
using System.Threading;
using System.Web.Http.ModelBinding;
using Umbraco.Deploy.Environments;
using Umbraco.Web;
using Umbraco.Web.Models.Trees;
using Umbraco.Web.Trees;
using Umbraco.Web.WebApi.Filters;

namespace Umbraco.Deploy.Forms.Tree
{
    public abstract class ExternalTreeControllerBase : TreeController
    {
        private readonly string _entityType;
        private IExtractEnvironmentInfo _environmentInfoExtractor;

        protected ExternalTreeControllerBase(IExtractEnvironmentInfo environmentInfoExtractor, string entityType)
        {
            _environmentInfoExtractor = environmentInfoExtractor;
            _entityType = entityType;
        }

        protected override TreeNodeCollection GetTreeNodes(string id, [ModelBinder(typeof(HttpQueryStringModelBinder))] FormDataCollection queryStrings)
        {
            var workspaceUrl = queryStrings["workspace"];
            if (string.IsNullOrEmpty(workspaceUrl))
            {
                // Without a workspace value there is no remote to ask, so the method returns null
                // rather than an empty collection.
                return null;
            }

            // build session endpoint
            var sessionEndpoint = Url.GetUmbracoApiServiceBaseUrl<EnvironmentController>(x => x.BeginSession(null));

            // get base endpoint uri
            var environmentInfo = _environmentInfoExtractor.ResolveEnvironmentInfo(workspaceUrl);

            // set session endpoint
            var sessionUri = new System.Uri($"{workspaceUrl}{sessionEndpoint}", System.UriKind.Absolute);
            // The URI on the resolved info is replaced by the workspace URL plus the local session
            // path, which only works if the remote exposes that endpoint at the same relative
            // path.
            environmentInfo.SetUri(sessionUri);

            var environment = new RemoteUmbracoEnvironment(environmentInfo);

            // Result blocks the request thread until the remote call finishes, and with
            // CancellationToken.None the wait cannot be cancelled from here.
            var remoteNodes = environment.GetEntityTree(_entityType, id, CancellationToken.None).Result;

            var nodes = new TreeNodeCollection();
            // Remote ids and parent ids are kept as strings, so prefixed ids such as folder ids
            // arrive back unchanged as the id of a later child request.
            nodes.AddRange(remoteNodes.Select(x => CreateTreeNode(x.Id.ToString(), x.ParentId.ToString(), queryStrings, x.Title, x.Icon, x.HasChildren)));
            return nodes;
        }

        protected override MenuItemCollection GetMenuForNode(string id,[ModelBinder(typeof(HttpQueryStringModelBinder))] FormDataCollection queryStrings)
        {
            // Returning null means no context menu items are built for any node.
            return null;
        }
    }
}
