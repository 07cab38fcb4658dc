// Stand-in for the host CMS: the content service, keeping documents and blueprints in umbracoNode with their data.
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Events;
using Umbraco.Core.Models;
using Umbraco.Core.Persistence;
using Umbraco.Core.Persistence.Dtos;
using Umbraco.Core.Scoping;
using Umbraco.Core.Services.Changes;

namespace Umbraco.Core.Services.Implement
{
    /// <summary>
    /// Implements <see cref="IContentService"/>: documents are rows of umbracoNode (object type Document, or
    /// DocumentBlueprint for blueprints), their values and published state are kept beside them.
    /// </summary>
    public class ContentService : IContentService
    {
        private static readonly Guid DocumentType = ObjectTypes.GetGuid(UmbracoObjectTypes.Document);
        private static readonly Guid BlueprintType = ObjectTypes.GetGuid(UmbracoObjectTypes.DocumentBlueprint);

        private readonly IScopeProvider _scopeProvider;
        private readonly IContentTypeService _contentTypeService;

        public ContentService(IScopeProvider scopeProvider, IContentTypeService contentTypeService)
        {
            _scopeProvider = scopeProvider;
            _contentTypeService = contentTypeService;
        }

        /// <summary>
        /// Occurs after documents are saved.
        /// </summary>
        public static event TypedEventHandler<IContentService, SaveEventArgs<IContent>> Saved;

        /// <summary>
        /// Occurs after documents are deleted.
        /// </summary>
        public static event TypedEventHandler<IContentService, DeleteEventArgs<IContent>> Deleted;

        /// <summary>
        /// Occurs after documents are moved, elsewhere than to the recycle bin.
        /// </summary>
        public static event TypedEventHandler<IContentService, MoveEventArgs<IContent>> Moved;

        /// <summary>
        /// Occurs after a document is copied.
        /// </summary>
        public static event TypedEventHandler<IContentService, CopyEventArgs<IContent>> Copied;

        /// <summary>
        /// Occurs after documents are moved to the recycle bin.
        /// </summary>
        public static event TypedEventHandler<IContentService, MoveEventArgs<IContent>> Trashed;

        /// <summary>
        /// Occurs after documents are published.
        /// </summary>
        public static event TypedEventHandler<IContentService, PublishEventArgs<IContent>> Published;

        /// <summary>
        /// Occurs after documents are unpublished.
        /// </summary>
        public static event TypedEventHandler<IContentService, PublishEventArgs<IContent>> Unpublished;

        /// <summary>
        /// Occurs after blueprints are saved.
        /// </summary>
        public static event TypedEventHandler<IContentService, SaveEventArgs<IContent>> SavedBlueprint;

        /// <summary>
        /// Occurs after blueprints are deleted.
        /// </summary>
        public static event TypedEventHandler<IContentService, DeleteEventArgs<IContent>> DeletedBlueprint;

        /// <summary>
        /// Occurs after the tree of documents changed.
        /// </summary>
        public static event TypedEventHandler<IContentService, TreeChange<IContent>.EventArgs> TreeChanged;

        public IContent GetById(int id)
            => Read(db => Build(db, NodeStore.Get(db, id, DocumentType)));

        public IContent GetById(Guid key)
            => Read(db => Build(db, NodeStore.Get(db, key, DocumentType)));

        public IContent GetBlueprintById(int id)
            => Read(db => Build(db, NodeStore.Get(db, id, BlueprintType)));

        public IContent GetBlueprintById(Guid id)
            => Read(db => Build(db, NodeStore.Get(db, id, BlueprintType)));

        public IEnumerable<IContent> GetPagedChildren(int id, long pageIndex, int pageSize, out long totalRecords)
        {
            long total = 0;
            var items = Read(db => BuildAll(db, NodeStore.Page(NodeStore.GetChildren(db, id, DocumentType), pageIndex, pageSize, out total)));
            totalRecords = total;
            return items;
        }

        public IEnumerable<IContent> GetPagedDescendants(int id, long pageIndex, int pageSize, out long totalRecords)
        {
            long total = 0;
            var items = Read(db => BuildAll(db, NodeStore.Page(NodeStore.GetDescendants(db, id, DocumentType), pageIndex, pageSize, out total)));
            totalRecords = total;
            return items;
        }

        public IEnumerable<IContent> GetBlueprintsForContentTypes(params int[] contentTypeId)
            => Read(db => BuildAll(db, NodeStore.GetAll(db, BlueprintType))
                .Where(x => contentTypeId == null || contentTypeId.Length == 0 || contentTypeId.Contains(x.ContentTypeId))
                .ToList());

        public IEnumerable<IContent> GetRootContent()
            => Read(db => BuildAll(db, NodeStore.GetChildren(db, Constants.System.Root, DocumentType)));

        /// <summary>
        /// Gets the parent of a document, or null when it is at the root.
        /// </summary>
        public IContent GetParent(int id)
            => Read(db =>
            {
                var node = NodeStore.Get(db, id, DocumentType);
                return node == null || node.ParentId == Constants.System.Root ? null : Build(db, NodeStore.Get(db, node.ParentId, DocumentType));
            });

        public OperationResult Save(IContent content, int userId = -1, bool raiseEvents = true)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                content.Edited = true;
                Store(scope.Database, content, DocumentType, userId);
                if (raiseEvents)
                    NodeStore.Raise(scope, Saved, this, new SaveEventArgs<IContent>(content, false), nameof(Saved));
                NodeStore.Raise(scope, TreeChanged, this, new TreeChange<IContent>(content, TreeChangeTypes.RefreshNode).ToEventArgs(), nameof(TreeChanged));
                scope.Complete();
            }
            return new OperationResult(OperationResultType.Success);
        }

        public void SaveBlueprint(IContent content, int userId = -1)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                content.Blueprint = true;
                content.ParentId = Constants.System.Root;
                Store(scope.Database, content, BlueprintType, userId);
                NodeStore.Raise(scope, SavedBlueprint, this, new SaveEventArgs<IContent>(content, false), nameof(SavedBlueprint));
                scope.Complete();
            }
        }

        /// <summary>
        /// Publishes a culture of a document ("*" for all, or for invariant documents) and saves it; a culture
        /// that cannot be published (it has no name) leaves the document as it is.
        /// </summary>
        public OperationResult SaveAndPublish(IContent content, string culture = "*", int userId = -1, bool raiseEvents = true)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                if (!content.PublishCulture(culture ?? "*"))
                {
                    scope.Complete();
                    return new OperationResult(OperationResultType.FailedCannot);
                }

                content.Published = true;
                content.Edited = false;
                Store(scope.Database, content, DocumentType, userId);
                if (raiseEvents)
                {
                    NodeStore.Raise(scope, Saved, this, new SaveEventArgs<IContent>(content, false), nameof(Saved));
                    NodeStore.Raise(scope, Published, this, new PublishEventArgs<IContent>(new[] { content }, false), nameof(Published));
                }
                NodeStore.Raise(scope, TreeChanged, this, new TreeChange<IContent>(content, TreeChangeTypes.RefreshNode).ToEventArgs(), nameof(TreeChanged));
                scope.Complete();
            }
            return new OperationResult(OperationResultType.Success);
        }

        /// <summary>
        /// Unpublishes a culture of a document ("*" for all, or for invariant documents) and saves it; the document
        /// stays published while one of its cultures is.
        /// </summary>
        public OperationResult Unpublish(IContent content, string culture = "*", int userId = -1)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                if (!content.Published)
                {
                    scope.Complete();
                    return new OperationResult(OperationResultType.Success);
                }

                culture = culture ?? "*";
                content.UnpublishCulture(culture);
                content.Published = culture != "*" && content.ContentType.VariesByCulture() && content.PublishedCultures.Any();
                content.Edited = true;
                Store(scope.Database, content, DocumentType, userId);
                NodeStore.Raise(scope, Saved, this, new SaveEventArgs<IContent>(content, false), nameof(Saved));
                NodeStore.Raise(scope, Unpublished, this, new PublishEventArgs<IContent>(new[] { content }, false), nameof(Unpublished));
                NodeStore.Raise(scope, TreeChanged, this, new TreeChange<IContent>(content, TreeChangeTypes.RefreshBranch).ToEventArgs(), nameof(TreeChanged));
                scope.Complete();
            }
            return new OperationResult(OperationResultType.Success);
        }

        /// <summary>
        /// Moves a document with its descendants under another parent; moving to the recycle bin (-20) trashes them.
        /// </summary>
        public void Move(IContent content, int parentId, int userId = -1)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                var db = scope.Database;
                var originalPath = NodeStore.Get(db, content.Id, DocumentType)?.Path ?? throw new InvalidOperationException("Cannot move a document that is not saved.");
                content.ParentId = parentId;
                Store(db, content, DocumentType, userId);

                var moves = new List<MoveEventInfo<IContent>> { new MoveEventInfo<IContent>(content, originalPath) };
                foreach (var node in NodeStore.GetDescendants(db, content.Id, DocumentType))
                {
                    var descendant = Build(db, node);
                    if (descendant == null) continue;
                    moves.Add(new MoveEventInfo<IContent>(descendant, originalPath + node.Path.Substring(content.Path.Length)));
                }

                var args = new MoveEventArgs<IContent>(false, moves.ToArray());
                if (parentId == NodeStore.RecycleBinContent)
                    NodeStore.Raise(scope, Trashed, this, args, nameof(Trashed));
                else
                    NodeStore.Raise(scope, Moved, this, args, nameof(Moved));
                NodeStore.Raise(scope, TreeChanged, this, new TreeChange<IContent>(content, TreeChangeTypes.RefreshBranch).ToEventArgs(), nameof(TreeChanged));
                scope.Complete();
            }
        }

        /// <summary>
        /// Writes the row and the data of a document; an update date left as it was stored becomes now.
        /// </summary>
        private static void Store(IUmbracoDatabase db, IContent content, Guid objectType, int userId)
        {
            if (content.HasIdentity)
            {
                var stored = ContentData.Parse(NodeStore.GetData(db, content.Id));
                if (stored != null && stored.UpdateDate == content.UpdateDate)
                    content.UpdateDate = DateTime.Now;
            }
            if (content.CreatorId == 0) content.CreatorId = userId;
            if (content.WriterId == 0) content.WriterId = userId;
            var node = NodeStore.Save(db, content, objectType, objectType == DocumentType ? NodeStore.RecycleBinContent : 0);
            NodeStore.SetData(db, node.NodeId, ContentData.From(content).Serialize());
        }

        private IContent Build(IUmbracoDatabase db, NodeDto node)
        {
            if (node == null) return null;
            var data = ContentData.Parse(NodeStore.GetData(db, node.NodeId));
            var contentType = data == null ? null : _contentTypeService.Get(data.ContentTypeId);
            if (contentType == null) return null;
            var content = new Content(node.Text, node.ParentId, contentType) { Blueprint = node.NodeObjectType == BlueprintType };
            data.ApplyTo(content);
            NodeStore.Apply(node, content);
            return content;
        }

        private List<IContent> BuildAll(IUmbracoDatabase db, IEnumerable<NodeDto> nodes)
            => nodes.Select(x => Build(db, x)).Where(x => x != null).ToList();

        private T Read<T>(Func<IUmbracoDatabase, T> read)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                var result = read(scope.Database);
                scope.Complete();
                return result;
            }
        }
    }
}
