/*
 * Turns media types into deployment artifacts and expands UDI ranges into concrete media type
 * UDIs. Both public GetArtifact overloads resolve an IMediaType, either by casting the given
 * object or by looking up the UDI through the context cache, and then pass it to the private
 * overload. That overload fills a new artifact through the inherited Map. The protected overrides
 * give the base class its entity type names and its lookup, create, move and save operations
 * against the media type service. Explode and GetRange map between selector-based ranges and media
 * types, with the root UDI or root id standing for all media types. Compare stops at a checksum
 * match and only asks the base class for details when a difference list is supplied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Deploy.Artifacts.ContentType;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Connectors.ServiceConnectors.Services;

namespace Umbraco.Deploy.Connectors.ServiceConnectors.ContentTypeConnector
{
    /// <summary>
    /// Binds the "media-type" entity type to GUID-based UDIs so ranges and artifacts of that type
    /// are routed here.
    /// </summary>
    [UdiDefinition("media-type", UdiType.GuidUdi)]
    public class MediaTypeConnector : ContentTypeConnectorBase2<MediaTypeArtifact, IMediaType>
    {
        private readonly IMediaTypeService _mediaTypeService;

        public MediaTypeConnector(IMediaTypeService mediaTypeService, IDataTypeService dataTypeService, IContainerConnectorHelper containerHelper)
            : base(dataTypeService, containerHelper)
        {
            _mediaTypeService = mediaTypeService;
        }

        public override MediaTypeArtifact GetArtifact(object o, IContextCache contextCache)
        {
            var contentType = o as IMediaType;
            if (contentType == null)
                throw new InvalidEntityTypeException("Unexpected entity type \"" + o.GetType().FullName + "\".");
            return GetArtifact(contentType.GetUdi(), contentType, contextCache);
        }

        public override MediaTypeArtifact GetArtifact(GuidUdi udi, IContextCache contextCache)
        {
            // Validates the UDI through the inherited EnsureType before any lookup is attempted.
            EnsureType(udi);

            var entity = contextCache.GetMediaTypeByKey(_mediaTypeService, udi.Guid);
            // An unknown key yields a null artifact rather than an exception.
            if (entity == null) return null;

            return GetArtifact(udi, entity, contextCache);
        }

        private MediaTypeArtifact GetArtifact(GuidUdi udi, IMediaType contentType, IContextCache contextCache)
        {
            var art = new MediaTypeArtifact(udi);

            // Map records the artifacts this media type depends on into the collection, which is
            // then frozen into an array on the artifact.
            var dependencies = new ArtifactDependencyCollection();
            Map(art, contentType, dependencies);
            art.Dependencies = dependencies.ToArray();

            return art;
        }

        #region Service Connector

        protected override string ContentTypeEntityType => "media-type";
        protected override string ContainerEntityType => "media-type-container";

        protected override IMediaType GetContentType(int id, IContextCache contextCache) => contextCache.GetMediaTypeById(_mediaTypeService, id);
        protected override IMediaType GetContentType(Guid id, IContextCache contextCache) => contextCache.GetMediaTypeByKey(_mediaTypeService, id);
        protected override IMediaType GetContentType(string alias, IContextCache contextCache) => contextCache.GetMediaTypeByAlias(_mediaTypeService, alias);
        /// <summary>
        /// The new media type is only constructed here; it is persisted later through
        /// SaveContentType.
        /// </summary>
        protected override IMediaType CreateContentType(int parentId) => new MediaType(parentId);

        protected override void MoveContentType(IMediaType contentType, int containerId)
            => _mediaTypeService.Move(contentType, containerId);

        protected override void SaveContentType(IMediaType contentType)
            => _mediaTypeService.Save(contentType);

        /// <summary>
        /// Appends to the caller's list without clearing it. For example, with selector
        /// "this-and-children" on media type A with children B and C, the list gains A, B, C in
        /// that order.
        /// </summary>
        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);

            if (range.Udi.IsRoot)
            {
                // udi must be the root media type => return everything
                EnsureSelector(range.Selector, ValidOpenSelectors);
                udis.AddRange(_mediaTypeService.GetAll().Select(e => e.GetUdi()));
                return;
            }

            // get target media type
            var mediaType = _mediaTypeService.Get(((GuidUdi)range.Udi).Guid);
            // A media type that no longer exists adds nothing instead of throwing, unlike
            // GetRange.
            if (mediaType == null) return;

            switch (range.Selector)
            {
                case "this":
                    udis.Add(mediaType.GetUdi());
                    break;
                case "this-and-children":
                    udis.Add(mediaType.GetUdi());
                    // Adds the node itself first, then falls through to the children branch, so
                    // the node precedes its children in the list.
                    goto case "children";
                case "this-and-descendants":
                    udis.Add(mediaType.GetUdi());
                    goto case "descendants";
                case "children":
                    // Only one level below the media type is included.
                    udis.AddRange(_mediaTypeService.GetChildren(mediaType.Id).Select(x => x.GetUdi()));
                    break;
                case "descendants":
                    ExplodeDescendants(mediaType, udis);
                    break;
                default:
                    throw new InvalidOperationException($"panic: Unknown selector: '{range.Selector}'.");
            }
        }

        /// <summary>
        /// Walks the tree breadth-first and excludes the starting media type itself. For example,
        /// if A has children B and C and B has child D, the order is B, C, D. Each dequeued node
        /// costs one GetChildren call.
        /// </summary>
        private void ExplodeDescendants(IMediaType e, List<Udi> udis)
        {
            var queue = new Queue<IMediaType>();
            foreach (var i in _mediaTypeService.GetChildren(e.Id))
                queue.Enqueue(i);
            while (queue.Count > 0)
            {
                var i = queue.Dequeue();
                udis.Add(i.GetUdi());
                foreach (var ca in _mediaTypeService.GetChildren(i.Id))
                    queue.Enqueue(ca);
            }
        }

        private const string OpenUdiName = "ALL MEDIA TYPES"; // name of the open selector

        private static readonly string[] ValidOpenSelectors = { "this-and-descendants", "descendants" };

        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            // The id must parse as an integer; anything else is rejected as an argument error.
            if (int.TryParse(sid, out var id) == false)
                throw new ArgumentException("Invalid identifier.", "sid");

            // if -1, return an open (*) selector representing all media
            if (id == Constants.System.Root)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                // Builds the root UDI for the media-type entity type, so the open range carries no
                // specific key.
                return new NamedUdiRange(Udi.Create("media-type"), OpenUdiName, selector);
            }

            var mediaType = _mediaTypeService.Get(id);
            if (mediaType == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", "sid");

            return GetRange(mediaType, selector);
        }

        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);

            // if udi is a root one, return an open (*) selector representing all media
            if (udi.IsRoot)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            var mediaType = _mediaTypeService.Get(udi.Guid);
            if (mediaType == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", "udi");

            return GetRange(mediaType, selector);
        }

        /// <summary>
        /// When both artifacts are null, the message names the source environment, because art1 is
        /// checked first.
        /// </summary>
        public override bool Compare(MediaTypeArtifact art1, MediaTypeArtifact art2, ICollection<Difference> differences = null)
        {
            // assume they are different if checksum fails - which might include children but
            // behaviour will be correct, the more detailed difference lists will just not
            // be 100% accurate
            if (art1 == null || art2 == null)
            {
                differences?.Add(new Difference($"Media type does not exist in {(art1 == null ? "source" : "target")} environment."));
                return false;
            }

            var checksumEqual = art1.Checksum == art2.Checksum;

            // Without a difference list there is nothing to report, so the checksum result alone
            // is returned.
            if (checksumEqual || differences == null)
                return checksumEqual; // really do not want to go any deeper

            // The base comparison is used only to fill in the differences; its return value is
            // ignored.
            base.Compare(art1, art2, differences);

            return false; // un-equal so final, whatever the children say
        }

        /// <summary>
        /// The range is labelled with the media type's display name.
        /// </summary>
        private static NamedUdiRange GetRange(IMediaType e, string selector)
            => new NamedUdiRange(e.GetUdi(), e.Name, selector);

        #endregion
    }
}
