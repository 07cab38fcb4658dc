/*
 * Turns Umbraco entity containers for data types, document types and media types into deploy
 * artifacts, writes artifacts back as containers, and expands container ranges into lists of udis.
 * GetArtifact reads a container through the helper and records its parent container as a
 * dependency. ProcessInit looks the container up by guid, so Process either creates it under its
 * resolved parent or updates its name. Process refuses to change the contained object type or the
 * parent of an existing container. Explode turns a range selector into udis by walking child
 * containers, and the data, document or media types under them, breadth-first. The injected helper
 * is the only state, and it serves every lookup and save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.ServiceConnectors
{
    /// <summary>
    /// Connects containers.
    /// </summary>
    [UdiDefinition("data-type-container", UdiType.GuidUdi)]
    [UdiDefinition("document-type-container", UdiType.GuidUdi)]
    [UdiDefinition("media-type-container", UdiType.GuidUdi)]
    public class ContainerConnector : ServiceConnectorBase<ContainerArtifact, GuidUdi, ArtifactDeployState<ContainerArtifact, EntityContainer>>
    {
        /// <summary>
        /// There is a single pass, 0, so a container is fully created or updated in one Process
        /// call; ProcessInit starts each state at this pass.
        /// </summary>
        private static readonly int[] ProcessPasses = { 0 };

        /// <summary>
        /// These are the only selectors allowed on a root (open) udi, and Explode treats both the
        /// same way, adding every container of the type.
        /// </summary>
        private static readonly string[] ValidOpenSelectors = { "this-and-descendants", "descendants" };

        private readonly ContainerConnectorHelper _helper;

        public ContainerConnector(ContainerConnectorHelper helper)
        {
            // Every lookup and save goes through the helper, so it is required up front.
            if (helper == null) throw new ArgumentNullException(nameof(helper));
            _helper = helper;
        }

        #region GetArtifact

        public override ContainerArtifact GetArtifact(object o)
        {
            // get
            //
            var entity = o as EntityContainer;
            // Any object that is not an EntityContainer is rejected rather than mapped.
            if (entity == null)
                throw new InvalidEntityTypeException($"Unexpected entity type \"{o.GetType().FullName}\".");

            // create the artifact
            //
            return GetArtifact(entity.GetUdi(), entity);
        }

        /// <summary>
        /// The udi's type is checked before lookup; an unknown guid yields null rather than an
        /// exception.
        /// </summary>
        public override ContainerArtifact GetArtifact(GuidUdi udi)
        {
            // ensure type
            //
            EnsureType(udi);

            // get the entity
            //
            var entity = _helper.GetContainer(udi.EntityType, udi.Guid);
            if (entity == null) return null; // does not exist = null

            // create the artifact
            //
            return GetArtifact(udi, entity);
        }

        /// <summary>
        /// Copies only the name and contained object type; the parent link is the single dependency
        /// this artifact carries.
        /// </summary>
        private ContainerArtifact GetArtifact(GuidUdi udi, EntityContainer entity)
        {
            // create the artifact
            //
            var art = new ContainerArtifact(udi, null)
            {
                Name = entity.Name,
                ContainedObjectType = entity.ContainedObjectType,
            };

            // prepare dependencies
            //
            ICollection<ArtifactDependency> dependencies = new ArtifactDependencyCollection();
            // A ParentId of -1 marks a root container, which gets neither a Parent nor a
            // dependency.
            if (entity.ParentId != -1)
            {
                var parent = _helper.GetContainer(udi.EntityType, entity.ParentId);
                // If the parent id resolves to no container, the artifact silently ends up with no
                // Parent, the same as a root container.
                if (parent != null)
                {
                    art.Parent = parent.GetUdi();
                    // The parent udi is added with mode Match, so the parent container is part of
                    // this artifact's dependencies.
                    dependencies.Add(new ArtifactDependency(art.Parent, true, ArtifactDependencyMode.Match));
                }
            }

            // ready
            //
            art.Dependencies = dependencies;
            return art;
        }

        #endregion

        #region ProcessXxx (resolve, mapping)

        /// <summary>
        /// A null entity here is kept in the state and tells Process to create a new container
        /// instead of updating one.
        /// </summary>
        public override ArtifactDeployState<ContainerArtifact, EntityContainer> ProcessInit(ContainerArtifact art, IDeployContext context)
        {
            // since we are creating or updating an entity in one pass,
            // we need to resolve the entity already at init, because after
            // init we may go straight to validation

            // get - try to be fast
            //
            var entity = _helper.GetContainer(art.Udi.EntityType, art.Udi.Guid);

            // create a deploy state
            //
            var state = ArtifactDeployState.Create<ContainerArtifact, EntityContainer>(art, entity, this, ProcessPasses[0]);

            return state;
        }

        public override void Process(ArtifactDeployState<ContainerArtifact, EntityContainer> state, IDeployContext context, int pass)
        {
            // The next pass is decided before any mapping, so it is already set if the mapping
            // below throws.
            state.NextPass = GetNextPass(ProcessPasses, pass);

            var art = state.Artifact;
            var entity = state.Entity;

            // map
            //
            if (entity == null)
            {
                // A new container starts at root (-1) unless the artifact names a parent.
                var parentId = -1;
                if (art.Parent != null)
                {
                    // The parent must be the same kind of container, e.g. a
                    // document-type-container cannot sit under a data-type-container.
                    if (art.Parent.EntityType != art.Udi.EntityType)
                        throw new InvalidEntityTypeException("Invalid container type.");

                    var parentEntity = _helper.GetContainer(art.Parent.EntityType, art.Parent.Guid);
                    // The parent must already exist on the target, so it has to be deployed before
                    // this container.
                    if (parentEntity == null)
                        throw new EnvironmentException("Could not find parent container with id " + art.Parent.Guid + ".");

                    parentId = parentEntity.Id;
                }

                // Assigned to both the local and the state so that the save below and later users
                // of the state see the new container.
                state.Entity = entity = new EntityContainer(art.ContainedObjectType)
                {
                    Name = art.Name,
                    Key = art.Key,
                    ParentId = parentId,
                };
            }
            else
            {
                // The name is always taken from the artifact, even when nothing else changes.
                entity.Name = art.Name; // standard

                // The contained object type is fixed once a container exists.
                if (entity.ContainedObjectType != art.ContainedObjectType) // check
                    throw new InvalidEntityTypeException("Cannot change the contained object type of a container.");

                // Any ParentId of 0 or less counts as root here, while GetArtifact treats only -1
                // as root.
                if (entity.ParentId > 0) // entity is *not* at root
                {
                    // entity has a parent, the artifact cannot be root level
                    var parentEntity = _helper.GetContainer(art.Udi.EntityType, entity.ParentId);
                    if (parentEntity == null)
                        throw new EnvironmentException("Could not find parent container with id " + entity.ParentId + ".");

                    // Example: an existing container under parent key A and an artifact whose
                    // Parent guid is B, or whose Parent is null, both throw; only a matching key
                    // passes.
                    if (art.Parent == null || parentEntity.Key != art.Parent.Guid) // entity has a different parent
                        throw new NotSupportedException("Moving containers is not supported.");
                }
                else if (art.Parent != null) // entity is at root, but the artifact specifies a parent
                    throw new NotSupportedException("Moving containers is not supported.");
            }

            // save
            //
            _helper.SaveContainer(art.Udi.EntityType, entity);
        }

        #endregion

        #region Explode & Find

        /// <summary>
        /// Appends to the caller's list and does not deduplicate.
        /// </summary>
        public override void Explode(UdiRange range, List<Udi> udis)
        {
            // ensure type
            //
            EnsureType(range.Udi);

            // process open or specific udis
            //
            if (range.Udi.IsRoot)
            {
                // An open range adds only the containers themselves, not the data, document or
                // media types inside them.
                EnsureSelector(range.Selector, ValidOpenSelectors);
                udis.AddRange(_helper.GetAllContainers(range.EntityType).Select(x => x.GetUdi()));

                // do not explode any child, there is no need, everything's included already
            }
            else
            {
                // ensure we explode an entity that exists
                var entity = _helper.GetContainer(range.Udi.EntityType, ((GuidUdi) range.Udi).Guid);
                // A range on a missing container contributes nothing instead of failing.
                if (entity == null) return;

                // Selectors starting with "this" add the container itself; the rest add only what
                // lies below it.
                switch (range.Selector)
                {
                    case "this":
                        udis.Add(entity.GetUdi());
                        break;
                    case "this-and-children":
                        udis.Add(entity.GetUdi());
                        ExplodeChildren(range.EntityType, entity.Id, udis);
                        break;
                    case "this-and-descendants":
                        udis.Add(entity.GetUdi());
                        ExplodeDescendants(range.EntityType, entity.Id, udis);
                        break;
                    case "children":
                        ExplodeChildren(range.EntityType, entity.Id, udis);
                        break;
                    case "descendants":
                        ExplodeDescendants(range.EntityType, entity.Id, udis);
                        break;
                    default:
                        // An unknown selector is reported as an internal error rather than as bad
                        // input.
                        throw new InvalidOperationException($"panic: Unknown selector: '{range.Selector}'.");
                }
            }
        }

        /// <summary>
        /// Adds the direct child containers first, then the direct child types of the matching
        /// kind; with an unsupported entity type, the containers are already in the list when it
        /// throws.
        /// </summary>
        private void ExplodeChildren(string entityType, int id, List<Udi> udis)
        {
            udis.AddRange(_helper.GetChildrenContainers(entityType, id).Select(x => x.GetUdi()));
            switch (entityType)
            {
                case Constants.UdiEntityType.DataTypeContainer:
                    udis.AddRange(_helper.GetChildrenDataTypes(id).Select(x => x.GetUdi()));
                    break;
                case Constants.UdiEntityType.DocumentTypeContainer:
                    udis.AddRange(_helper.GetChildrenDocumentTypes(id).Select(x => x.GetUdi()));
                    break;
                case Constants.UdiEntityType.MediaTypeContainer:
                    udis.AddRange(_helper.GetChildrenMediaTypes(id).Select(x => x.GetUdi()));
                    break;
                default:
                    throw new NotSupportedException($"Unsupported entity type: '{entityType}'.");
            }
        }

        /// <summary>
        /// Walks containers breadth-first and, for each one including the start, adds the full type
        /// tree under it; the start container itself is left to the caller. Example: A holds
        /// container B, B holds document type T, T has child type U; the udis come out as B, T, U.
        /// </summary>
        private void ExplodeDescendants(string entityType, int id, List<Udi> udis)
        {
            // explode direct children (content)
            ExplodeContentTypeDescendants(entityType, id, udis);

            // The queue holds containers only; the types under each one are expanded by
            // ExplodeContentTypeDescendants as its container is visited.
            var queue = new Queue<EntityContainer>();
            foreach (var descendant in _helper.GetChildrenContainers(entityType, id))
                queue.Enqueue(descendant);

            while (queue.Count > 0)
            {
                // get entity
                var entity = queue.Dequeue();

                // explode
                udis.Add(entity.GetUdi());

                // explode direct children (content)
                ExplodeContentTypeDescendants(entityType, entity.Id, udis);

                // enqueue indirect children (containers)
                foreach (var descendant in _helper.GetChildrenContainers(entityType, entity.Id))
                    queue.Enqueue(descendant);
            }
        }

        /// <summary>
        /// Explode direct children content types.
        /// </summary>
        private void ExplodeContentTypeDescendants(string entityType, int id, List<Udi> udis)
        {
            // children content is Document/Media/Data types
            switch (entityType)
            {
                case Constants.UdiEntityType.DataTypeContainer:
                    ExplodeDataTypeDescendants(id, udis);
                    break;
                case Constants.UdiEntityType.DocumentTypeContainer:
                    ExplodeDocumentTypeDescendants(id, udis);
                    break;
                case Constants.UdiEntityType.MediaTypeContainer:
                    ExplodeMediaTypeDescendants(id, udis);
                    break;
                default:
                    throw new NotSupportedException($"Unsupported entity type: '{entityType}'.");
            }
        }

        /// <summary>
        /// Data types can have children of their own, so their ids are fed back into the same
        /// helper call until the queue is empty.
        /// </summary>
        private void ExplodeDataTypeDescendants(int id, List<Udi> udis)
        {
            // explode
            var queue = new Queue<IDataTypeDefinition>();
            foreach (var descendant in _helper.GetChildrenDataTypes(id))
                queue.Enqueue(descendant);

            while (queue.Count > 0)
            {
                // get entity
                var entity = queue.Dequeue();

                // explode
                udis.Add(entity.GetUdi());

                // enqueue children
                foreach (var descendant in _helper.GetChildrenDataTypes(entity.Id))
                    queue.Enqueue(descendant);
            }
        }

        /// <summary>
        /// Same breadth-first walk as for data types, but over document types, so child document
        /// types are included.
        /// </summary>
        private void ExplodeDocumentTypeDescendants(int id, List<Udi> udis)
        {
            // explode
            var queue = new Queue<IContentType>();
            foreach (var descendant in _helper.GetChildrenDocumentTypes(id))
                queue.Enqueue(descendant);

            while (queue.Count > 0)
            {
                // get entity
                var entity = queue.Dequeue();

                // explode
                udis.Add(entity.GetUdi());

                // enqueue children
                foreach (var descendant in _helper.GetChildrenDocumentTypes(entity.Id))
                    queue.Enqueue(descendant);
            }
        }

        /// <summary>
        /// Same breadth-first walk, over media types and their child media types.
        /// </summary>
        private void ExplodeMediaTypeDescendants(int id, List<Udi> udis)
        {
            // explode
            var queue = new Queue<IMediaType>();
            foreach (var descendant in _helper.GetChildrenMediaTypes(id))
                queue.Enqueue(descendant);

            while (queue.Count > 0)
            {
                // get entity
                var entity = queue.Dequeue();

                // explode
                udis.Add(entity.GetUdi());

                // enqueue children
                foreach (var descendant in _helper.GetChildrenMediaTypes(entity.Id))
                    queue.Enqueue(descendant);
            }
        }

        /// <summary>
        /// Parses a numeric container id; "abc" throws ArgumentException, "-1" throws because it
        /// names the open root, and an unknown id throws ArgumentException.
        /// </summary>
        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            int id;
            if (!int.TryParse(sid, out id)) throw new ArgumentException("Invalid identifier.", nameof(sid));
            if (id == -1) throw new NotSupportedException("Open Udi.");

            var entity = _helper.GetContainer(entityType, id);
            if (entity == null) throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));

            return GetRange(entity, selector);
        }

        /// <summary>
        /// The guid form applies the same rules: the type is checked, a root udi is refused, and a
        /// missing container throws.
        /// </summary>
        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);

            if (udi.IsRoot) throw new NotSupportedException("Open Udi.");

            var entity = _helper.GetContainer(udi.EntityType, udi.Guid);
            if (entity == null) throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));

            return GetRange(entity, selector);
        }

        /// <summary>
        /// The range carries the container's current name alongside its udi and the caller's
        /// selector, which is not validated here.
        /// </summary>
        private static NamedUdiRange GetRange(EntityContainer e, string selector)
        {
            return new NamedUdiRange(e.GetUdi(), e.Name, selector);
        }

        #endregion
    }
}
