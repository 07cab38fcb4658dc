/*
 * Converts Umbraco media items to and from deploy artifacts. GetArtifact reads a media item, maps
 * its fields and property values into a MediaArtifact, and collects the dependencies found along
 * the way. On the receiving side, ProcessInit starts a deploy state at pass 3. Process then either
 * creates the media under its parent with the artifact's key and creator, saving once to get an
 * id, or moves an existing item and refuses a changed media type. Either way it copies the name,
 * sort order and properties and saves again. Explode and GetRange turn a media item or the root,
 * plus a selector, into named ranges and lists of UDIs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Models.Entities;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts.Content;
using Umbraco.Deploy.Connectors.ValueConnectors.Services;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Connectors.ServiceConnectors.ContentConnector
{
    /// <summary>
    /// Provides an IServiceConnector implementation for Media.
    /// </summary>
    [UdiDefinition(Constants.UdiEntityType.Media, UdiType.GuidUdi)]
    public class MediaConnector : ContentConnectorBase2<MediaArtifact, IMedia>
    {
        #region Identity

        private readonly IMediaService _mediaService;
        private readonly IMediaTypeService _mediaTypeService;
        private readonly IContentTypeService _contentTypeService;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="MediaConnector"/> class.
        /// </summary>
        public MediaConnector(IMediaService mediaService, IMediaTypeService mediaTypeService, IContentTypeService contentTypeService, ValueConnectorCollection valueConnectors, IUserService userService, ILocalizationService localizationService)
            : base(valueConnectors, userService, contentTypeService, mediaTypeService, localizationService)
        {
            _mediaService = mediaService;
            _mediaTypeService = mediaTypeService;
            _contentTypeService = contentTypeService;
        }

        #region Get

        /// <inheritdoc />
        public override MediaArtifact GetArtifact(object entity, IContextCache contextCache)
        {
            // Anything that is not an IMedia is refused with InvalidEntityTypeException, naming
            // the runtime type it got.
            if (!(entity is IMedia media))
            {
                throw new InvalidEntityTypeException($"Unexpected entity type \"{entity.GetType().FullName}\".");
            }

            // The UDI is taken from the media item itself, so callers holding only the entity need
            // not build it.
            return GetArtifact(media.GetUdi(), media, contextCache);
        }

        /// <inheritdoc />
        public override MediaArtifact GetArtifact(GuidUdi udi, IContextCache contextCache)
        {
            EnsureType(udi);

            var media = contextCache.GetMediaByKey(_mediaService, udi.Guid);
            // Unlike the entity overload, a key with no matching media gives null rather than an
            // exception.
            return media == null ? null : GetArtifact(udi, media, contextCache);
        }

        private MediaArtifact GetArtifact(GuidUdi udi, IMedia media, IContextCache contextCache)
        {
            var artifact = new MediaArtifact(udi);
            // One collection is shared by MapToArtifact and MapArtifactProperties, so dependencies
            // from the fields and from the property values all end up on the artifact.
            var deps = new ArtifactDependencyCollection();

            MapToArtifact(artifact, media, deps, contextCache);

            artifact.Properties = MapArtifactProperties(media.Properties, deps, false, contextCache);

            artifact.Dependencies = deps;
            return artifact;
        }

        #endregion

        #region Process

        /// <summary>
        /// The single entry means media is processed in one pass, pass 3. ProcessInit starts there,
        /// and Process passes this list to GetNextPass to set what follows.
        /// </summary>
        private static readonly int[] ProcessPasses = { 3 };

        public override ArtifactDeployState<MediaArtifact, IMedia> ProcessInit(MediaArtifact art, IDeployContext context)
        {
            EnsureType(art.Udi);

            return ArtifactDeployState.Create(art, (IMedia)null, this, ProcessPasses[0]);
        }

        public override void Process(ArtifactDeployState<MediaArtifact, IMedia> state, IDeployContext context, int pass)
        {
            // NextPass is set before any lookup or save, so it is already in place if a later step
            // throws.
            state.NextPass = GetNextPass(ProcessPasses, pass);

            // Each call builds a fresh cache from the deploy context, so lookups are not shared
            // between passes.
            var contextCache = new DeployContextCache(context);
            var art = state.Artifact;
            // Lookup is by the artifact's key; null means the media does not exist here yet and
            // must be created.
            var entity = state.Entity = contextCache.GetMediaByKey(_mediaService, art.Udi.Guid);

            IMediaType mediaType;

            if (entity == null)
            {
                IMedia parent = null;

                if (art.Parent != null)
                {
                    // The parent must be a media UDI and must already exist on this side;
                    // otherwise the deploy fails instead of placing the item at the root.
                    art.Parent.EnsureType(Constants.UdiEntityType.Media);
                    parent = contextCache.GetMediaByKey(_mediaService, art.Parent.Guid);
                    if (parent == null)
                    {
                        throw new EnvironmentException("Could not get parent with id " + art.Parent.Guid + ".");
                    }
                }

                // The artifact's content type must be a media-type UDI, and that media type must
                // already exist here.
                art.ContentType.EnsureType("media-type");
                mediaType =
                    contextCache.GetMediaTypeByKey(_mediaTypeService, art.ContentType.Guid);
                if (mediaType == null)
                {
                    throw new EnvironmentException("Could not get content type with id " + art.ContentType.Guid +
                                                   ".");
                }

                // With no parent the new media is created at the system root, otherwise under the
                // resolved parent.
                entity = parent == null
                    ? new Umbraco.Core.Models.Media(art.Name, Constants.System.Root, mediaType)
                    : new Umbraco.Core.Models.Media(art.Name, parent, mediaType);

                state.Entity = entity;

                // this is part of the standard tracking
                entity.Key = art.Key;

                // set the creator
                var creator = contextCache.GetUserByUsername(UserService, art.Creator);
                // If the creator's username is not found here, the super user becomes the creator.
                entity.CreatorId = creator?.Id ?? Constants.Security.SuperUserId;

                // save so we get an id
                _mediaService.Save(entity);
            }
            else
            {
                // An existing item defaults to the root when the artifact has no parent, so
                // deploying a parentless artifact moves it to the root.
                var parentId = Constants.System.Root;

                if (HasParent(art))
                {
                    art.Parent.EnsureType(Constants.UdiEntityType.Media);
                    var parent = contextCache.GetMediaByKey(_mediaService, art.Parent.Guid);
                    if (parent == null)
                    {
                        throw new EnvironmentException("Could not get parent with id " + art.Parent.Guid + ".");
                    }
                    parentId = parent.Id;
                }

                // Example: the item sits under id 1050. If the artifact's parent resolves to 1050,
                // moveTo is null and nothing moves; if it resolves to 1062, Move(entity, 1062)
                // runs before the save.
                var moveTo = parentId == entity.ParentId ? (int?)null : parentId;
                if (moveTo.HasValue)
                {
                    _mediaService.Move(entity, moveTo.Value);
                }

                // An existing item's media type is compared by UDI with the artifact's; a mismatch
                // throws NotSupportedException.
                mediaType = contextCache.GetMediaTypeById(_mediaTypeService, entity.ContentTypeId);
                if (mediaType.GetUdi() != art.ContentType)
                {
                    throw new NotSupportedException("Content type changes are not supported.");
                }
            }

            // Name and sort order are applied in both branches, so a newly created item is saved
            // twice: once for its id and once here with its properties.
            entity.Name = art.Name;
            entity.SortOrder = art.SortOrder;

            //match properties according to alias
            MapContentProperties(entity, mediaType.CompositionPropertyTypes, art.Properties, true, new List<string>(), contextCache);

            // An InvalidDataException whose message contains "invalid path" (checked with
            // InvariantContains) becomes an InvalidPathException marked HasMeaningForUi. Any other
            // InvalidDataException becomes an EnvironmentException. Exceptions of other types pass
            // through unchanged.
            try
            {
                _mediaService.Save(entity);
            }
            catch (InvalidDataException ex)
            {
                var msg = $"There was a problem saving media named '{entity.Name}' with ID '{entity.Id}' due to '{ex.Message}'";
                if (ex.Message.InvariantContains("invalid path"))
                    throw new InvalidPathException(msg, ex) { HasMeaningForUi = true };

                throw new EnvironmentException(msg, ex);
            }
        }

        private static bool HasParent(MediaArtifact art)
        {
            return art.Parent != null;
        }

        #endregion

        #region Explode

        /// <summary>
        /// Display name given to ranges that cover all media from the root.
        /// </summary>
        private const string OpenUdiName = "ALL MEDIA";

        /// <summary>
        /// Selectors accepted with the root UDI; This is not among them, since the root is not a
        /// media item itself.
        /// </summary>
        private static readonly string[] ValidOpenSelectors =
            {
                ConnectorConstants.Selectors.ThisAndChildren,
                ConnectorConstants.Selectors.Children,
                ConnectorConstants.Selectors.ThisAndDescendants,
                ConnectorConstants.Selectors.Descendants
            };

        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);

            // For the root, each root media item is added whatever the selector, followed by its
            // children or its descendants.
            if (range.Udi.IsRoot)
            {
                foreach (var entity in _mediaService.GetRootMedia())
                {
                    udis.Add(entity.GetUdi());
                    // The selector is checked inside the loop, so with no root media nothing is
                    // checked and udis stays unchanged.
                    EnsureSelector(range, ValidOpenSelectors);

                    switch (range.Selector)
                    {
                        case ConnectorConstants.Selectors.ThisAndChildren:
                        case ConnectorConstants.Selectors.Children:
                            // Page 0 with size int.MaxValue fetches every child in one page; the
                            // total count is discarded.
                            udis.AddRange(_mediaService.GetPagedChildren(entity.Id, 0, int.MaxValue, out _).Select(x => x.GetUdi()));
                            break;
                        case ConnectorConstants.Selectors.ThisAndDescendants:
                        case ConnectorConstants.Selectors.Descendants:
                            udis.AddRange(_mediaService.GetPagedDescendants(entity.Id, 0, int.MaxValue, out _).Select(x => x.GetUdi()));
                            break;
                        default:
                            throw new InvalidOperationException($"panic: Unknown selector: '{range.Selector}'.");
                    }
                }
            }
            else
            {
                // A non-root UDI is cast to GuidUdi; if no media has that key, nothing is added
                // and no error is raised.
                var entity = _mediaService.GetById(((GuidUdi)range.Udi).Guid);

                if (entity == null)
                {
                    return;
                }

                // This and the ThisAnd selectors add the item first; Children and Descendants add
                // only the items below it.
                switch (range.Selector)
                {
                    case ConnectorConstants.Selectors.This:
                        udis.Add(entity.GetUdi());
                        break;
                    case ConnectorConstants.Selectors.ThisAndChildren:
                        udis.Add(entity.GetUdi());
                        udis.AddRange(_mediaService.GetPagedChildren(entity.Id, 0, int.MaxValue, out _).Select(x => x.GetUdi()));
                        break;
                    case ConnectorConstants.Selectors.ThisAndDescendants:
                        udis.Add(entity.GetUdi());
                        udis.AddRange(_mediaService.GetPagedDescendants(entity.Id, 0, int.MaxValue, out _).Select(x => x.GetUdi()));
                        break;
                    case ConnectorConstants.Selectors.Children:
                        udis.AddRange(_mediaService.GetPagedChildren(entity.Id, 0, int.MaxValue, out _).Select(x => x.GetUdi()));
                        break;
                    case ConnectorConstants.Selectors.Descendants:
                        udis.AddRange(_mediaService.GetPagedDescendants(entity.Id, 0, int.MaxValue, out _).Select(x => x.GetUdi()));
                        break;
                    default:
                        throw new InvalidOperationException($"panic: Unknown selector: '{range.Selector}'.");
                }
            }
        }

        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            // The sid must parse as an integer id, or ArgumentException is thrown.
            if (!int.TryParse(sid, out int intId))
            {
                throw new ArgumentException("Invalid identifier.", nameof(sid));
            }

            // The root id yields an open range named ALL MEDIA over the root UDI, allowed only
            // with the open selectors.
            if (intId == Constants.System.Root)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(Udi.Create(Constants.UdiEntityType.Media), OpenUdiName, selector);
            }

            // Unlike Explode, an unknown id throws instead of giving an empty result.
            var entity = _mediaService.GetById(intId);

            if (entity == null)
            {
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));
            }

            return GetRange(entity, selector);
        }

        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            // Follows the same rules as the id overload, but the root is recognised by udi.IsRoot
            // and items are found by key.
            EnsureType(udi);

            if (udi.IsRoot)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            var entity = _mediaService.GetById(udi.Guid);

            if (entity == null)
            {
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));
            }

            return GetRange(entity, selector);
        }

        /// <summary>
        /// The range is labelled with the media item's name and keeps the caller's selector
        /// unchecked.
        /// </summary>
        private static NamedUdiRange GetRange(IMedia e, string selector)
        {
            return new NamedUdiRange(e.GetUdi(), e.Name, selector);
        }

        /// <summary>
        /// These overrides let the base class resolve media types and media by id through the
        /// context cache.
        /// </summary>
        protected override IContentTypeComposition GetContentType(IMedia content, IContextCache contextCache)
            => contextCache.GetMediaTypeById(_mediaTypeService, content.ContentTypeId);

        protected override IMedia GetContent(int id, IContextCache contextCache)
            => contextCache.GetMediaById(_mediaService, id);
        #endregion
    }
}
