/*
 * Converts media types into deploy artifacts and supplies ContentTypeConnectorBase with the
 * media-type service calls it needs to look up, create, move and save types. GetArtifact maps a
 * media type and its dependencies into a MediaTypeArtifact. Explode and GetRange turn ranges into
 * UDI lists and named ranges, with id -1 or a root UDI standing for all media types. Compare
 * decides equality by checksum alone and asks the base class for detailed differences only when
 * the checksums differ and a collection is passed.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts;

namespace Umbraco.Deploy.ServiceConnectors
{
    [UdiDefinition("media-type", UdiType.GuidUdi)]
    public class MediaTypeConnector : ContentTypeConnectorBase<MediaTypeArtifact, IMediaType>
    {
        private readonly IContentTypeService _contentTypeService;

        /// <summary>
        /// Throws ArgumentNullException for a null content type service; the other dependencies go
        /// to the base class.
        /// </summary>
        public MediaTypeConnector(IContentTypeService contentTypeService, IDataTypeService dataTypeService, ContainerConnectorHelper containerHelper)
            : base(dataTypeService, containerHelper)
        {
            if (contentTypeService == null) throw new ArgumentNullException(nameof(contentTypeService));
            _contentTypeService = contentTypeService;
        }

        #region GetArtifact

        /// <summary>
        /// Only IMediaType is accepted; any other type throws InvalidEntityTypeException.
        /// </summary>
        public override MediaTypeArtifact GetArtifact(object o)
        {
            var contentType = o as IMediaType;
            if (contentType == null)
                throw new Deploy.Exceptions.InvalidEntityTypeException($"Unexpected entity type \"{o.GetType().FullName}\".");

            return GetArtifact(contentType.GetUdi(), contentType);
        }

        /// <summary>
        /// Returns null when no media type has the UDI's GUID.
        /// </summary>
        public override MediaTypeArtifact GetArtifact(GuidUdi udi)
        {
            EnsureType(udi);

            var contentType = _contentTypeService.GetMediaType(udi.Guid);
            return contentType == null ? null : GetArtifact(udi, contentType);
        }

        private MediaTypeArtifact GetArtifact(GuidUdi udi, IMediaType contentType)
        {
            var art = new MediaTypeArtifact(udi);
            var dependencies = new ArtifactDependencyCollection();

            Map(art, contentType, dependencies);

            // ToArray stores a copy of the collected dependencies on the artifact.
            art.Dependencies = dependencies.ToArray();

            return art;
        }

        #endregion

        #region Temporary

        /// <summary>
        /// Entity type strings for media types and their containers.
        /// </summary>
        protected override string ContentTypeEntityType => Constants.UdiEntityType.MediaType;
        protected override string ContainerEntityType => Constants.UdiEntityType.MediaTypeContainer;

        protected override IMediaType GetContentType(int id) => _contentTypeService.GetMediaType(id);

        protected override IMediaType GetContentType(Guid id) => _contentTypeService.GetMediaType(id);

        protected override IMediaType GetContentType(string alias) => _contentTypeService.GetMediaType(alias);

        /// <summary>
        /// A new type is created under the given parent id and is not saved here.
        /// </summary>
        protected override IMediaType CreateContentType(int parentId) => new MediaType(parentId);

        protected override void MoveContentType(IMediaType contentType, int containerId) => _contentTypeService.MoveMediaType(contentType, containerId);

        /// <summary>
        /// Saves as user id 0.
        /// </summary>
        protected override void SaveContentType(IMediaType contentType) => _contentTypeService.Save(contentType, 0);

        #endregion

        #region Explode

        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);

            // The root range adds every media type regardless of nesting; the selector is only
            // validated.
            if (range.Udi.IsRoot)
            {
                EnsureSelector(range.Selector, ValidOpenSelectors);
                udis.AddRange(_contentTypeService.GetAllMediaTypes().Select(x => x.GetUdi()));
                return;
            }

            var entity = _contentTypeService.GetMediaType(range.Udi.Guid);
            if (entity == null)
                return;

            switch (range.Selector)
            {
                case "this":
                    udis.Add(entity.GetUdi());
                    break;
                // GetMediaTypeChildren returns direct children only, so descendants go through
                // ExplodeDescendants.
                case "this-and-children":
                    udis.Add(entity.GetUdi());
                    udis.AddRange(_contentTypeService.GetMediaTypeChildren(entity.Id).Select(x => x.GetUdi()));
                    break;
                case "this-and-descendants":
                    udis.Add(entity.GetUdi());
                    ExplodeDescendants(entity, udis);
                    break;
                case "children":
                    udis.AddRange(_contentTypeService.GetMediaTypeChildren(entity.Id).Select(x => x.GetUdi()));
                    break;
                case "descendants":
                    ExplodeDescendants(entity, udis);
                    break;
                default:
                    // this will never happen
                    throw new InvalidOperationException($"panic: Unknown selector: '{range.Selector}'.");
            }
        }

        /// <summary>
        /// Walks the hierarchy breadth-first, level by level, and never adds the starting type
        /// itself. For A with children B and C, where B has child D, it adds B, C, D.
        /// </summary>
        private void ExplodeDescendants(IMediaType entity, List<Udi> udis)
        {
            var queue = new Queue<IMediaType>();
            foreach (var child in _contentTypeService.GetMediaTypeChildren(entity.Id))
                queue.Enqueue(child);

            while (queue.Count > 0)
            {
                var e = queue.Dequeue();
                udis.Add(e.GetUdi());
                foreach (var child in _contentTypeService.GetMediaTypeChildren(e.Id))
                    queue.Enqueue(child);
            }
        }

        #endregion

        #region Ranges

        private const string OpenUdiName = "ALL MEDIA TYPES";
        /// <summary>
        /// The root range accepts only the descendant selectors, unlike media, which also accepts
        /// the children variants.
        /// </summary>
        private static readonly string[] ValidOpenSelectors = { "this-and-descendants", "descendants" };

        /// <summary>
        /// sid must parse as an int, or ArgumentException is thrown. -1 gives the root range, and
        /// any other id must name an existing media type.
        /// </summary>
        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            // assume it is an int, throw if not
            if (!int.TryParse(sid, out int id))
                throw new ArgumentException("Invalid identifier.", nameof(sid));

            if (id == -1)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(Udi.Create(Constants.UdiEntityType.MediaType), OpenUdiName, selector);
            }

            var entity = _contentTypeService.GetMediaType(id);
            if (entity == null) throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));

            return GetRange(entity, selector);
        }

        /// <summary>
        /// A root UDI gives the open range after its selector is checked. Any other UDI must
        /// resolve to a media type, or ArgumentException is thrown.
        /// </summary>
        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);

            if (udi.IsRoot)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            var entity = _contentTypeService.GetMediaType(udi.Guid);
            if (entity == null) throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));

            return GetRange(entity, selector);
        }

        private static NamedUdiRange GetRange(IMediaType entity, string selector)
        {
            return new NamedUdiRange(entity.GetUdi(), entity.Name, selector);
        }

        #endregion

        #region Comparing

        public override bool Compare(MediaTypeArtifact art1, MediaTypeArtifact art2, ICollection<Difference> differences = null)
        {
            // A missing artifact on either side counts as unequal; a null art1 is reported as
            // missing in the source, otherwise the target.
            if (art1 == null || art2 == null)
            {
                differences?.Add(new Difference($"Media type does not exist in {(art1 == null ? "source" : "target")} environment.", null, null));
                return false;
            }

            var result = art1.Checksum == art2.Checksum;
            // When no collection is passed, unequal checksums return false without asking the base
            // class for details.
            if (result || differences == null) return result;

            // Only fills differences; the result stays false however base.Compare answers.
            base.Compare(art1, art2, differences);

            return false;
        }
         #endregion
    }
}
