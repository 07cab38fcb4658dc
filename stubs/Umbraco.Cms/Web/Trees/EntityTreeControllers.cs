// Stand-in for the host CMS: the back office's content and media trees, which raise the tree events that plugins
// add their menu items in.
using System.Net.Http.Formatting;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Web.Models.Trees;
using Umbraco.Web.Mvc;
using Umbraco.Web.WebApi;

namespace Umbraco.Web.Trees
{
    /// <summary>
    /// A tree of the entities of one object type, as the entity service holds them; its own menu is empty.
    /// </summary>
    public abstract class EntityTreeController : TreeController
    {
        private readonly IEntityService _entityService;
        private readonly UmbracoObjectTypes _objectType;

        protected EntityTreeController(IEntityService entityService, UmbracoObjectTypes objectType)
        {
            _entityService = entityService;
            _objectType = objectType;
        }

        protected override TreeNodeCollection GetTreeNodes(string id, FormDataCollection queryStrings)
        {
            var nodes = new TreeNodeCollection();
            foreach (var entity in _entityService.GetChildren(int.Parse(id), _objectType))
                nodes.Add(CreateTreeNode(entity, ObjectTypes.GetGuid(_objectType), id, queryStrings, entity.HasChildren));
            return nodes;
        }

        protected override MenuItemCollection GetMenuForNode(string id, FormDataCollection queryStrings)
        {
            return new MenuItemCollection();
        }
    }

    [Tree("content", "content")]
    [PluginController("UmbracoTrees")]
    [IsBackOffice]
    public class ContentTreeController : EntityTreeController
    {
        public ContentTreeController(IEntityService entityService)
            : base(entityService, UmbracoObjectTypes.Document)
        { }
    }

    [Tree("media", "media")]
    [PluginController("UmbracoTrees")]
    [IsBackOffice]
    public class MediaTreeController : EntityTreeController
    {
        public MediaTreeController(IEntityService entityService)
            : base(entityService, UmbracoObjectTypes.Media)
        { }
    }
}
