/*
 * Serves a dialog-only media tree in the deploy section, built from the media of a remote
 * environment identified by the "workspace" query string. For each request it resolves the
 * environment info, sets its URI to the remote BeginSession API path, loads the children of the
 * given node id and turns each one into a media tree node that keeps its has-children flag; no
 * menu is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Formatting;
using System.Threading;
using System.Web.Http.ModelBinding;
using Semver;
using Umbraco.Core.Models;
using Umbraco.Deploy.Environments;
using Umbraco.Web;
using Umbraco.Web.Models.Trees;
using Umbraco.Web.Trees;
using Umbraco.Web.WebApi.Filters;

namespace Umbraco.Deploy.UI.Tree
{
    [Tree("deploy", "externalMedia", TreeUse = TreeUse.Dialog)]
    public class ExternalMediaTreeController : TreeController
    {
        private IExtractEnvironmentInfo _environmentInfoExtractor;

        public ExternalMediaTreeController(IExtractEnvironmentInfo environmentInfoExtractor)
        {
            _environmentInfoExtractor = environmentInfoExtractor;
        }

        protected override TreeNodeCollection GetTreeNodes(string id, [ModelBinder(typeof(HttpQueryStringModelBinder))]FormDataCollection queryStrings)
        {
            var workspace = queryStrings["workspace"];
            if (string.IsNullOrEmpty(workspace))
                return null;

            var relativePath = Url.GetUmbracoApiServiceBaseUrl<EnvironmentController>(
                controller => controller.BeginSession(null));

            var environmentInfo = _environmentInfoExtractor.ResolveEnvironmentInfo(workspace);
            var uri = new Uri(workspace + relativePath, UriKind.Absolute);
            environmentInfo.SetUri(uri);

            // A non-integer id, such as an empty string, fails parsing and throws before any
            // remote call is made.
            if (int.TryParse(id, out int intId) == false)
                throw new InvalidOperationException("id value '" + id + "' can not be converted to an int");

            var remoteUmbracoEnvironment = new RemoteUmbracoEnvironment(environmentInfo);
            // This waits synchronously for the remote media tree, and failures arrive wrapped in
            // an AggregateException.
            var mediaTree = remoteUmbracoEnvironment.GetMediaTree(intId, CancellationToken.None).Result;

            var entityType = UmbracoObjectTypes.Media;
            var nodeObjectType = ObjectTypes.GetGuid(entityType);

            var nodes = new TreeNodeCollection();
            // Each node is parented to the requested id and typed with the Media object type GUID.
            nodes.AddRange(mediaTree.Select(x =>
                CreateTreeNode(x, nodeObjectType, id, queryStrings, x.HasChildren)));

            return nodes;
        }

        protected override MenuItemCollection GetMenuForNode(string id, [ModelBinder(typeof(HttpQueryStringModelBinder))]FormDataCollection queryStrings)
        {
            return null;
        }

    }
}
