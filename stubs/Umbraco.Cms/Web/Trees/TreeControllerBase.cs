// Stand-in for the host CMS: base of the back-office tree controllers.
using System;
using System.Linq;
using System.Net.Http.Formatting;
using System.Reflection;
using System.Web;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using Umbraco.Core.Events;
using Umbraco.Core.Models.Entities;
using Umbraco.Web.Models.Trees;
using Umbraco.Web.WebApi;
using Umbraco.Web.WebApi.Filters;

namespace Umbraco.Web.Trees
{
    /// <summary>
    /// Base of the tree controllers: answers the back office's node and menu requests and raises
    /// the rendering events, in which handlers may change what is returned.
    /// </summary>
    public abstract class TreeControllerBase : UmbracoAuthorizedApiController
    {
        /// <summary>
        /// Occurs when a node's menu renders.
        /// </summary>
        public static event TypedEventHandler<TreeControllerBase, MenuRenderingEventArgs> MenuRendering;

        /// <summary>
        /// Occurs when the nodes of a tree level render.
        /// </summary>
        public static event TypedEventHandler<TreeControllerBase, TreeNodesRenderingEventArgs> TreeNodesRendering;

        /// <summary>
        /// Gets the alias of the tree, from the controller's <see cref="TreeAttribute"/> (null without one).
        /// </summary>
        public string TreeAlias => GetType().GetCustomAttribute<TreeAttribute>(false)?.TreeAlias;

        /// <summary>
        /// Returns the child nodes of the node with the given id.
        /// </summary>
        protected abstract TreeNodeCollection GetTreeNodes(string id, [ModelBinder(typeof(HttpQueryStringModelBinder))] FormDataCollection queryStrings);

        /// <summary>
        /// Returns the menu of the node with the given id.
        /// </summary>
        protected abstract MenuItemCollection GetMenuForNode(string id, [ModelBinder(typeof(HttpQueryStringModelBinder))] FormDataCollection queryStrings);

        /// <summary>
        /// Answers a request for the child nodes of a node; raises <see cref="TreeNodesRendering"/>.
        /// </summary>
        [HttpGet]
        public TreeNodeCollection GetNodes(string id, [ModelBinder(typeof(HttpQueryStringModelBinder))] FormDataCollection queryStrings)
        {
            queryStrings = queryStrings ?? new FormDataCollection(string.Empty);
            var nodes = GetTreeNodes(id, queryStrings) ?? new TreeNodeCollection();
            OnTreeNodesRendering(this, new TreeNodesRenderingEventArgs(nodes, queryStrings));
            return nodes;
        }

        /// <summary>
        /// Answers a request for the menu of a node; raises <see cref="MenuRendering"/>.
        /// </summary>
        [HttpGet]
        public MenuItemCollection GetMenu(string id, [ModelBinder(typeof(HttpQueryStringModelBinder))] FormDataCollection queryStrings)
        {
            queryStrings = queryStrings ?? new FormDataCollection(string.Empty);
            var menu = GetMenuForNode(id, queryStrings) ?? new MenuItemCollection();
            OnMenuRendering(this, new MenuRenderingEventArgs(id, menu, queryStrings));
            return menu;
        }

        /// <summary>
        /// Raises <see cref="MenuRendering"/> (the host raises it for the trees it renders).
        /// </summary>
        internal static void OnMenuRendering(TreeControllerBase sender, MenuRenderingEventArgs e)
        {
            MenuRendering?.Invoke(sender, e);
        }

        /// <summary>
        /// Raises <see cref="TreeNodesRendering"/> (the host raises it for the trees it renders).
        /// </summary>
        internal static void OnTreeNodesRendering(TreeControllerBase sender, TreeNodesRenderingEventArgs e)
        {
            TreeNodesRendering?.Invoke(sender, e);
        }

        /// <summary>
        /// Creates a node.
        /// </summary>
        protected TreeNode CreateTreeNode(string id, string parentId, FormDataCollection queryStrings, string title, string icon, bool hasChildren)
        {
            return new TreeNode(id, parentId, GetActionUrl(nameof(GetMenu), id, queryStrings))
            {
                Name = title,
                Icon = icon,
                HasChildren = hasChildren,
                ChildNodesUrl = GetActionUrl(nameof(GetNodes), id, queryStrings)
            };
        }

        /// <summary>
        /// Creates the node of an entity of the given object type.
        /// </summary>
        protected TreeNode CreateTreeNode(IEntitySlim entity, Guid entityObjectType, string parentId, FormDataCollection queryStrings, bool hasChildren)
        {
            var id = entity.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var node = CreateTreeNode(id, parentId, queryStrings, entity.Name, null, hasChildren);
            node.Key = entity.Key;
            node.ObjectType = entityObjectType;
            return node;
        }

        /// <summary>
        /// Builds the URL of one of this controller's tree actions for a node, keeping the tree
        /// request's query strings.
        /// </summary>
        private string GetActionUrl(string action, string id, FormDataCollection queryStrings)
        {
            var path = Request?.RequestUri?.AbsolutePath;
            if (string.IsNullOrEmpty(path))
                return null;

            var controllerPath = path.Substring(0, path.LastIndexOf('/') + 1);
            var query = "id=" + HttpUtility.UrlEncode(id);
            if (queryStrings != null)
            {
                var others = queryStrings.Where(x => string.Equals(x.Key, "id", StringComparison.OrdinalIgnoreCase) == false)
                    .Select(x => HttpUtility.UrlEncode(x.Key) + "=" + HttpUtility.UrlEncode(x.Value));
                query = string.Join("&", new[] { query }.Concat(others));
            }

            return controllerPath + action + "?" + query;
        }
    }
}
