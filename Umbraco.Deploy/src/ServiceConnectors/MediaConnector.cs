/*
 * Converts media items into deploy artifacts and back. GetArtifact reads an item from the media
 * service and maps its fields, its property values and the dependencies it collects into a
 * MediaArtifact. ProcessInit and Process apply an incoming artifact: they create the item or
 * update it in place, move it under the parent the artifact names, then map its properties and
 * save it. Explode expands a UDI range and its selector into the UDIs it covers. GetRange builds a
 * named range from an int id or a GUID UDI, where id -1 or a root UDI stands for every media item.
 * Process runs in the single pass held in ProcessPasses and throws if the artifact's parent or
 * media type cannot be found.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.ValueConnectors;

namespace Umbraco.Deploy.ServiceConnectors
{
    /// <summary>
    /// Declares "media" as this connector's entity type, with GUID-based UDIs.
    /// </summary>
    [UdiDefinition("media", UdiType.GuidUdi)]
    public class MediaConnector : ContentConnectorBase<MediaArtifact, IMedia>
    {
        private readonly IMediaService _mediaService;
        private readonly IContentTypeService _contentTypeService;

        /// <summary>
        /// Throws ArgumentNullException for a null media or content type service; the value
        /// connectors and user service go to the base class.
        /// </summary>
        public MediaConnector(IMediaService mediaService, ValueConnectorCollection valueConnectors, IContentTypeService contentTypeService, IUserService userService)
            : base(valueConnectors, userService)
        {
            if (mediaService == null) throw new ArgumentNullException("mediaService");
            if (contentTypeService == null) throw new ArgumentNullException("contentTypeService");
            _mediaService = mediaService;
            _contentTypeService = contentTypeService;
        }

        #region GetArtifact

        /// <summary>
        /// Only IMedia is accepted; any other object type throws InvalidEntityTypeException naming
        /// the actual type.
        /// </summary>
        public override MediaArtifact GetArtifact(object o)
        {
            var entity = o as IMedia;
            if (entity == null)
                throw new InvalidEntityTypeException($"Unexpected entity type \"{o.GetType().FullName}\".");

            return GetArtifact(entity.GetUdi(), entity);
        }

        /// <summary>
        /// Returns null rather than throwing when no media item has the UDI's GUID; EnsureType
        /// checks the UDI before any lookup.
        /// </summary>
        public override MediaArtifact GetArtifact(GuidUdi udi)
        {
            EnsureType(udi);
            var media = _mediaService.GetById(udi.Guid);
            return media == null ? null : GetArtifact(udi, media);
        }

        /// <summary>
        /// Map and MapProperties both add to the same dependency collection, so it is assigned to
        /// the artifact only after both have run.
        /// </summary>
        private MediaArtifact GetArtifact(GuidUdi udi, IMedia media)
        {
            var art = new MediaArtifact(udi);
            var dependencies = new ArtifactDependencyCollection();

            Map(art, media, dependencies);

            art.Properties = MapProperties(media.Properties, dependencies);
            art.Dependencies = dependencies;
            return art;
        }

        #endregion

        #region Process

        // for every pass in ProcessPasses, simply process the entire artifact
        // do not process the dependencies: they will be processed each in turn, and take care of
        // creating everything that needs to be created so all references should already be there
        private static readonly int[] ProcessPasses = { 3 };
        /// <summary>
        /// Selectors allowed on the "ALL MEDIA" root range; "this" is absent because the root is
        /// not itself a media item.
        /// </summary>
        private static readonly string[] ValidOpenSelectors = { "this-and-children", "children", "this-and-descendants", "descendants" };

        /// <summary>
        /// The state starts with a null entity at the first pass (3); Process performs the lookup
        /// itself.
        /// </summary>
        public override ArtifactDeployState<MediaArtifact, IMedia> ProcessInit(MediaArtifact art, IDeployContext context)
        {
            EnsureType(art.Udi);
            return ArtifactDeployState.Create<MediaArtifact, IMedia>(art, null, this, ProcessPasses[0]);
        }

        public override void Process(ArtifactDeployState<MediaArtifact, IMedia> state, IDeployContext context, int pass)
        {
            // always delegate ProcessPasses so we can add passes later if needed
            state.NextPass = GetNextPass(ProcessPasses, pass);

            var art = state.Artifact;
            // state.Entity is set at once, so it holds the existing item, or null until the create
            // branch below replaces it.
            var entity = state.Entity = _mediaService.GetById(art.Udi.Guid);

            IMediaType contentType;

            if (entity == null)
            {
                // content does not exist, create
                // important to use the udi provided by the artifact - and not a "blank" udi - as we need the guid!
                IMedia parent = null;
                if (art.Parent != null)
                {
                    art.Parent.EnsureType(Constants.UdiEntityType.Media);
                    parent = _mediaService.GetById(art.Parent.Guid);
                    if (parent == null)
                        throw new EnvironmentException($"Could not get parent with id {art.Parent.Guid}.");
                }

                art.ContentType.EnsureType(Constants.UdiEntityType.MediaType);
                contentType = _contentTypeService.GetMediaType(art.ContentType.Guid);
                if (contentType == null)
                    throw new EnvironmentException($"Could not get content type with id {art.ContentType.Guid}.");
                // -1 is the parent id for root-level media, the same value the update branch uses
                // when the artifact has no parent.
                entity = parent == null
                    ? new Umbraco.Core.Models.Media(art.Name, -1, contentType)
                    : new Umbraco.Core.Models.Media(art.Name, parent, contentType);
                state.Entity = entity;

                // Keeping the source GUID as the key means a later GetById(art.Udi.Guid) finds
                // this item instead of creating a duplicate.
                entity.Key = art.Key;

                // apply creator - must do it before the Save()
                var creator = UserService.GetByUsername(art.Creator);
                // An unknown creator username falls back to user id 0.
                entity.CreatorId = creator?.Id ?? 0;

                // A new item is saved twice: here with its creator, then again below once name,
                // sort order and properties are applied.
                _mediaService.Save(entity, 0, true);
            }
            else
            {
                // content exists - if it's moving, move
                var deployParentId = -1;
                // With no parent in the artifact the target stays -1, so an item that sits at root
                // in the source is moved to root here.
                if (art.Parent != null)
                {
                    art.Parent.EnsureType(Constants.UdiEntityType.Media);
                    var deployParent = _mediaService.GetById(art.Parent.Guid);
                    if (deployParent == null)
                        throw new EnvironmentException($"Could not get parent with id {art.Parent.Guid}.");
                    deployParentId = deployParent.Id;
                }

                // trying to move content to another parent?
                var moveTo = entity.ParentId != deployParentId ? deployParentId : (int?)null;
                // moveTo is null when the parent ids already match, so Move runs only on a real
                // change; ParentId 1050 with deployParent.Id 1062 moves the item to 1062.
                if (moveTo.HasValue)
                    _mediaService.Move(entity, moveTo.Value, 0);

                // if we want to move to another content type and the package is not corrupted,
                // the udi would refer to the new content type and we would not be here
                contentType = entity.ContentType;
                if (contentType.GetUdi() != art.ContentType)
                    throw new NotSupportedException("Content type changes are not supported.");
            }

            entity.Name = art.Name;
            entity.SortOrder = art.SortOrder;
            // CompositionPropertyTypes covers properties inherited from compositions as well as
            // the type's own.
            MapProperties(entity, contentType.CompositionPropertyTypes, art.Properties);

            // An InvalidDataException from the save is rewrapped with the original as inner
            // exception: a message containing "invalid path" becomes an InvalidPathException
            // flagged for the UI, and anything else becomes an EnvironmentException.
            try
            {
                _mediaService.Save(entity, 0, true);
            }
            catch (InvalidDataException exception)
            {
                var message = string.Format("There was a problem saving media named '{0}' with ID '{1}' due to '{2}'",
                    entity.Name,
                    entity.Id,
                    exception.Message);

                if (exception.Message.InvariantContains("invalid path"))
                {
                    // Identify issue with the path, and notify the user
                    throw new InvalidPathException(message, exception) {HasMeaningForUi = true};
                }
                throw new EnvironmentException(message, exception);
            }
        }
        #endregion

        #region Explode

        /// <summary>
        /// Only appends to udis and never clears the list. A range with an unknown GUID adds
        /// nothing.
        /// </summary>
        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);

            // For the root range, each root media item's own UDI is added before its children or
            // descendants. "children" therefore yields the same list as "this-and-children", and
            // likewise for descendants.
            if (range.Udi.IsRoot)
            {
                foreach (var x in _mediaService.GetRootMedia())
                {
                    udis.Add(x.GetUdi());

                    EnsureSelector(range, ValidOpenSelectors);
                    switch (range.Selector)
                    {
                        case "this-and-children":
                        case "children":
                            udis.AddRange(_mediaService.GetChildren(x.Id).Select(x2 => x2.GetUdi()));
                            break;
                        case "this-and-descendants":
                        case "descendants":
                            udis.AddRange(_mediaService.GetDescendants(x.Id).Select(x2 => x2.GetUdi()));
                            break;
                        default:
                            // this will never happen
                            throw new InvalidOperationException($"panic: Unknown selector: '{range.Selector}'.");
                    }
                }

                return;
            }

            // A missing item ends the call silently with no UDIs added.
            var content = _mediaService.GetById(range.Udi.Guid);
            if (content == null) return;

            // The "this" variants include the item's own UDI; "children" and "descendants" leave
            // it out.
            switch (range.Selector)
            {
                case "this":
                    udis.Add(content.GetUdi());
                    break;
                case "this-and-children":
                    udis.Add(content.GetUdi());
                    udis.AddRange(_mediaService.GetChildren(content.Id).Select(x => x.GetUdi()));
                    break;
                case "this-and-descendants":
                    udis.Add(content.GetUdi());
                    udis.AddRange(_mediaService.GetDescendants(content.Id).Select(x => x.GetUdi()));
                    break;
                case "children":
                    udis.AddRange(_mediaService.GetChildren(content.Id).Select(x => x.GetUdi()));
                    break;
                case "descendants":
                    udis.AddRange(_mediaService.GetDescendants(content.Id).Select(x => x.GetUdi()));
                    break;
                default:
                    // this will never happen
                    throw new InvalidOperationException($"panic: Unknown selector: '{range.Selector}'.");
            }
        }

        #endregion

        #region Ranges

        /// <summary>
        /// Display name of the root range.
        /// </summary>
        private const string OpenUdiName = "ALL MEDIA";

        /// <summary>
        /// sid must parse as an int, or ArgumentException is thrown. -1 gives the root range with a
        /// validated selector; any other id must exist, or ArgumentException is thrown.
        /// </summary>
        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            // assume it is an int, throw if not
            if (!int.TryParse(sid, out int id))
                throw new ArgumentException("Invalid identifier.", nameof(sid));

            if (id == -1)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(Udi.Create(Constants.UdiEntityType.Media), OpenUdiName, selector);
            }

            var entity = _mediaService.GetById(id);
            if (entity == null) throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));

            return GetRange(entity, selector);
        }

        /// <summary>
        /// A root UDI gives the open range after the selector is checked against
        /// ValidOpenSelectors. Any other UDI must resolve to an existing item.
        /// </summary>
        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);

            if (udi.IsRoot)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            var entity = _mediaService.GetById(udi.Guid);
            if (entity == null) throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));

            return GetRange(entity, selector);
        }

        /// <summary>
        /// Names the range after the entity; the selector is passed through without validation
        /// here.
        /// </summary>
        private static NamedUdiRange GetRange(IMedia entity, string selector)
        {
            return new NamedUdiRange(entity.GetUdi(), entity.Name, selector);
        }

        #endregion

        #region Temporary until media become content

        /// <summary>
        /// Supplies the media item's own type to the base class.
        /// </summary>
        protected override IContentTypeComposition GetContentType(IMedia content)
        {
            return content.ContentType;
        }

        /// <summary>
        /// Looks media up by int id for the base class.
        /// </summary>
        protected override IMedia GetContent(int id)
        {
            return _mediaService.GetById(id);
        }
        #endregion
    }
}
