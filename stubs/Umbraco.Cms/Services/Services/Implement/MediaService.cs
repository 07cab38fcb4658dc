// Stand-in for the host CMS: the media service, keeping media items in umbracoNode with their data, and their
// files in the media file system.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Umbraco.Core.Events;
using Umbraco.Core.IO;
using Umbraco.Core.Models;
using Umbraco.Core.Persistence;
using Umbraco.Core.Persistence.Dtos;
using Umbraco.Core.Scoping;

namespace Umbraco.Core.Services.Implement
{
    /// <summary>
    /// Implements <see cref="IMediaService"/>: media items are rows of umbracoNode (object type Media), their
    /// values are kept beside them.
    /// </summary>
    public class MediaService : IMediaService
    {
        private static readonly Guid MediaType = ObjectTypes.GetGuid(UmbracoObjectTypes.Media);

        private readonly IScopeProvider _scopeProvider;
        private readonly IMediaTypeService _mediaTypeService;
        private readonly IMediaFileSystem _mediaFileSystem;

        public MediaService(IScopeProvider scopeProvider, IMediaTypeService mediaTypeService, IMediaFileSystem mediaFileSystem)
        {
            _scopeProvider = scopeProvider;
            _mediaTypeService = mediaTypeService;
            _mediaFileSystem = mediaFileSystem;
        }

        /// <summary>
        /// Occurs after media items are saved.
        /// </summary>
        public static event TypedEventHandler<IMediaService, SaveEventArgs<IMedia>> Saved;

        /// <summary>
        /// Occurs after media items are deleted.
        /// </summary>
        public static event TypedEventHandler<IMediaService, DeleteEventArgs<IMedia>> Deleted;

        /// <summary>
        /// Occurs after media items are moved, elsewhere than to the recycle bin.
        /// </summary>
        public static event TypedEventHandler<IMediaService, MoveEventArgs<IMedia>> Moved;

        /// <summary>
        /// Occurs after media items are moved to the recycle bin.
        /// </summary>
        public static event TypedEventHandler<IMediaService, MoveEventArgs<IMedia>> Trashed;

        public IMedia GetById(int id)
            => Read(db => Build(db, NodeStore.Get(db, id, MediaType)));

        public IMedia GetById(Guid key)
            => Read(db => Build(db, NodeStore.Get(db, key, MediaType)));

        public IEnumerable<IMedia> GetPagedChildren(int id, long pageIndex, int pageSize, out long totalRecords)
        {
            long total = 0;
            var items = Read(db => BuildAll(db, NodeStore.Page(NodeStore.GetChildren(db, id, MediaType), pageIndex, pageSize, out total)));
            totalRecords = total;
            return items;
        }

        public IEnumerable<IMedia> GetPagedDescendants(int id, long pageIndex, int pageSize, out long totalRecords)
        {
            long total = 0;
            var items = Read(db => BuildAll(db, NodeStore.Page(NodeStore.GetDescendants(db, id, MediaType), pageIndex, pageSize, out total)));
            totalRecords = total;
            return items;
        }

        public IEnumerable<IMedia> GetRootMedia()
            => Read(db => BuildAll(db, NodeStore.GetChildren(db, Constants.System.Root, MediaType)));

        /// <summary>
        /// Gets the media item whose file is at a path (the file property holds the path, or an object whose src is it).
        /// </summary>
        public IMedia GetMediaByPath(string mediaPath)
        {
            if (string.IsNullOrWhiteSpace(mediaPath)) return null;
            return Read(db => BuildAll(db, NodeStore.GetAll(db, MediaType))
                .FirstOrDefault(x => string.Equals(GetFilePath(x), mediaPath, StringComparison.OrdinalIgnoreCase)));
        }

        public Attempt<OperationResult> Save(IMedia media, int userId = -1, bool raiseEvents = true)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                Store(scope.Database, media, userId);
                if (raiseEvents)
                    NodeStore.Raise(scope, Saved, this, new SaveEventArgs<IMedia>(media, false), nameof(Saved));
                scope.Complete();
            }
            return OperationResult.Attempt(OperationResultType.Success);
        }

        /// <summary>
        /// Moves a media item with its descendants under another parent; moving to the recycle bin (-21) trashes them.
        /// </summary>
        public Attempt<OperationResult> Move(IMedia media, int parentId, int userId = -1)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                var db = scope.Database;
                var originalPath = NodeStore.Get(db, media.Id, MediaType)?.Path;
                if (originalPath == null || NodeStore.Get(db, parentId) == null)
                {
                    scope.Complete();
                    return OperationResult.Attempt(OperationResultType.FailedCannot);
                }

                media.ParentId = parentId;
                Store(db, media, userId);

                var moves = new List<MoveEventInfo<IMedia>> { new MoveEventInfo<IMedia>(media, originalPath) };
                foreach (var node in NodeStore.GetDescendants(db, media.Id, MediaType))
                {
                    var descendant = Build(db, node);
                    if (descendant == null) continue;
                    moves.Add(new MoveEventInfo<IMedia>(descendant, originalPath + node.Path.Substring(media.Path.Length)));
                }

                var args = new MoveEventArgs<IMedia>(false, moves.ToArray());
                if (parentId == NodeStore.RecycleBinMedia)
                    NodeStore.Raise(scope, Trashed, this, args, nameof(Trashed));
                else
                    NodeStore.Raise(scope, Moved, this, args, nameof(Moved));
                scope.Complete();
            }
            return OperationResult.Attempt(OperationResultType.Success);
        }

        /// <summary>
        /// Opens a media file, or returns null when it does not exist.
        /// </summary>
        public Stream GetMediaFileContentStream(string filepath)
            => _mediaFileSystem.FileExists(filepath) ? _mediaFileSystem.OpenFile(filepath) : null;

        /// <summary>
        /// Gets the size of a media file, or -1 when it does not exist.
        /// </summary>
        public long GetMediaFileSize(string filepath)
        {
            if (!_mediaFileSystem.FileExists(filepath)) return -1;
            var file = new FileInfo(_mediaFileSystem.GetFullPath(filepath));
            return file.Exists ? file.Length : -1;
        }

        public void SetMediaFileContent(string filepath, Stream content)
            => _mediaFileSystem.AddFile(filepath, content, true);

        private static string GetFilePath(IMedia media)
        {
            var value = media.GetValue(Constants.Conventions.Media.File)?.ToString();
            if (string.IsNullOrWhiteSpace(value)) return null;
            value = value.Trim();
            if (!value.StartsWith("{")) return value;
            try
            {
                return JObject.Parse(value).Value<string>("src");
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return value;
            }
        }

        /// <summary>
        /// Writes the row and the data of a media item; an update date left as it was stored becomes now.
        /// </summary>
        private static void Store(IUmbracoDatabase db, IMedia media, int userId)
        {
            if (media.HasIdentity)
            {
                var stored = ContentData.Parse(NodeStore.GetData(db, media.Id));
                if (stored != null && stored.UpdateDate == media.UpdateDate)
                    media.UpdateDate = DateTime.Now;
            }
            if (media.CreatorId == 0) media.CreatorId = userId;
            if (media.WriterId == 0) media.WriterId = userId;
            var node = NodeStore.Save(db, media, MediaType, NodeStore.RecycleBinMedia);
            NodeStore.SetData(db, node.NodeId, ContentData.From(media).Serialize());
        }

        private IMedia Build(IUmbracoDatabase db, NodeDto node)
        {
            if (node == null) return null;
            var data = ContentData.Parse(NodeStore.GetData(db, node.NodeId));
            var mediaType = data == null ? null : _mediaTypeService.Get(data.ContentTypeId);
            if (mediaType == null) return null;
            var media = new Media(node.Text, node.ParentId, mediaType);
            data.ApplyTo(media);
            NodeStore.Apply(node, media);
            return media;
        }

        private List<IMedia> BuildAll(IUmbracoDatabase db, IEnumerable<NodeDto> nodes)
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
