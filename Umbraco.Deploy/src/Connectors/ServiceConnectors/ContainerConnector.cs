/*
 * Moves the folders (containers) that group media types, document types and data types between
 * environments, addressing each by a Guid UDI. GetArtifact turns a container into an artifact with
 * its name, contained object type and parent. Process then uses that artifact to create the
 * container under the matching parent, or to rename an existing one. Explode expands a UDI range
 * into concrete UDIs by walking child containers and the types inside them breadth-first, and
 * GetRange resolves named ranges. The injected helper does all reads and saves, and the UDI's
 * entity type is passed with each call to choose the container kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Connectors.ServiceConnectors.Services;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Connectors.ServiceConnectors
{
    /// <summary>
    /// One connector serves all three container kinds because the UDI entity type is passed through
    /// to every helper call rather than fixed here.
    /// </summary>
    [UdiDefinition("media-type-container", UdiType.GuidUdi)]
    [UdiDefinition("document-type-container", UdiType.GuidUdi)]
    [UdiDefinition("data-type-container", UdiType.GuidUdi)]
    public class ContainerConnector
        : ServiceConnectorBase2<ContainerArtifact, GuidUdi, ArtifactDeployState<ContainerArtifact, EntityContainer>>
    {
        /// <summary>
        /// This is the only way the connector reads, lists and saves containers and their child
        /// types.
        /// </summary>
        private readonly IContainerConnectorHelper _helper;

        public ContainerConnector(IContainerConnectorHelper helper)
        {
            _helper = helper;
        }

        /// <summary>
        /// There is a single pass, numbered 0. ProcessInit starts every state at it, and Process
        /// asks GetNextPass for whatever follows it in this list.
        /// </summary>
        private static readonly int[] ProcessPasses = new[] { 0 };

        /// <summary>
        /// These are the only selectors accepted for a root (open) UDI, since expanding the root
        /// yields every container of the type at any depth.
        /// </summary>
        private static readonly string[] ValidOpenSelectors = new[] { "this-and-descendants", "descendants" };

        #region GetArtifacts

        /// <summary>
        /// Any object that is not an EntityContainer is rejected. A valid container is addressed by
        /// its own UDI and goes through the shared builder below.
        /// </summary>
        public override ContainerArtifact GetArtifact(object entity, IContextCache contextCache)
        {
            if (entity is EntityContainer == false)
                throw new InvalidEntityTypeException($"Unexpected entity type \"{entity.GetType().FullName}\".");
            var e = (EntityContainer) entity;

            return GetArtifact(e.GetUdi(), e, contextCache);
        }

        /// <summary>
        /// Returns null rather than throwing when no container of this kind has the UDI's Guid.
        /// </summary>
        public override ContainerArtifact GetArtifact(GuidUdi udi, IContextCache contextCache)
        {
            EnsureType(udi);
            var entity = _helper.GetContainer(udi.EntityType, udi.Guid);

            return entity != null ? GetArtifact(udi, entity, contextCache) : null;
        }

        /// <summary>
        /// The parent is looked up by int id within the same entity type. A container at the system
        /// root, or one whose parent is not found, ends up with no Parent and an empty dependency
        /// collection.
        /// </summary>
        private ContainerArtifact GetArtifact(GuidUdi udi, EntityContainer entity, IContextCache contextCache)
        {
            var artifact = new ContainerArtifact(udi, null)
            {
                Name = entity.Name,
                ContainedObjectType = entity.ContainedObjectType
            };

            ICollection<ArtifactDependency> dependencies = new ArtifactDependencyCollection();

            if (entity.ParentId != Umbraco.Core.Constants.System.Root)
            {
                var parent = _helper.GetContainer(udi.EntityType, entity.ParentId);
                if (parent != null)
                {
                    artifact.Parent = parent.GetUdi();
                    // The parent is recorded as an Exist-mode dependency, so the artifact refers
                    // to it by UDI rather than by the source environment's int id.
                    dependencies.Add(new ArtifactDependency(artifact.Parent, true, ArtifactDependencyMode.Exist));
                }
            }

            artifact.Dependencies = dependencies;

            return artifact;
        }

        #endregion

        #region Process

        /// <summary>
        /// The entity is null when the target has no container with this Guid, which makes Process
        /// take the create branch.
        /// </summary>
        public override ArtifactDeployState<ContainerArtifact, EntityContainer> ProcessInit(ContainerArtifact art, IDeployContext context)
        {
            var entity = _helper.GetContainer(art.Udi.EntityType, art.Udi.Guid);
            return ArtifactDeployState.Create<ContainerArtifact, EntityContainer>(art, entity, this, ProcessPasses[0]);
        }

        public override void Process(ArtifactDeployState<ContainerArtifact, EntityContainer> state, IDeployContext context, int pass)
        {
            // The next pass is set before any exception can be thrown, so it is already updated on
            // a failed attempt.
            state.NextPass = GetNextPass(ProcessPasses, pass);
            var art = state.Artifact;
            var entity = state.Entity;

            if (entity == null)
            {
                // create a new container
                var parentId = Umbraco.Core.Constants.System.Root;
                if (art.Parent != null)
                {
                    // A parent must be the same kind of container; for example, a document-type
                    // container cannot be created under a data-type container.
                    if (art.Parent.EntityType != art.Udi.EntityType)
                        throw new InvalidEntityTypeException("Invalid container type.");

                    // The parent must already exist on the target and is found by Guid. Otherwise
                    // an EnvironmentException is thrown and nothing is saved.
                    var parent = _helper.GetContainer(art.Parent.EntityType, art.Parent.Guid);
                    if (parent == null)
                        throw new EnvironmentException("Could not find parent container with id " + art.Parent.Guid + ".");
                    // This is the target's own int id for the parent, which may differ from the id
                    // the parent had in the source environment.
                    parentId = parent.Id;
                }

                entity = state.Entity = new EntityContainer(art.ContainedObjectType)
                {
                    Name = art.Name,
                    Key = art.Key,
                    ParentId = parentId
                };
            }
            else
            {
                // The rename is applied to the object before the checks below. If one of them
                // throws, SaveContainer is not reached.
                entity.Name = art.Name;
                if (entity.ContainedObjectType != art.ContainedObjectType)
                    throw new InvalidEntityTypeException("Cannot change the contained object type of a container.");

                // A positive ParentId means the existing container has a parent. That parent's Key
                // must equal the artifact's parent Guid, and any other case counts as a move and
                // is rejected.
                if (entity.ParentId > 0)
                {
                    var parent = _helper.GetContainer(art.Udi.EntityType, entity.ParentId);
                    if (parent == null)
                        throw new EnvironmentException("Could not find parent container with id " + entity.ParentId + ".");
                    if (art.Parent == null || parent.Key != art.Parent.Guid)
                        throw new NotSupportedException("Moving containers is not supported.");
                }
                else if (art.Parent != null)
                {
                    throw new NotSupportedException("Moving containers is not supported.");
                }
            }

            // Both the create and the update path end here, and the entity type tells the helper
            // which container service to save through.
            _helper.SaveContainer(art.Udi.EntityType, entity);
        }

        #endregion

        #region Entities

        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);

            // A root UDI has no single container to start from, so it expands to every container
            // of that kind. The types inside them are not added.
            if (range.Udi.IsRoot)
            {
                EnsureSelector(range.Selector, ValidOpenSelectors); // throws if invalid

                udis.AddRange(_helper.GetAllContainers(range.EntityType).Select(x => x.GetUdi()));
            }
            else
            {
                var guidUdi = (GuidUdi) range.Udi;
                var entity = _helper.GetContainer(guidUdi.EntityType, guidUdi.Guid);

                // bad udi? ignore
                if (entity == null) return;

                switch (range.Selector)
                {
                    // The "this-" selectors add the container itself ahead of its children or
                    // descendants, and the other two add only what lies below it.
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
                        throw new InvalidOperationException($"panic: Unknown selector: '{range.Selector}'.");
                }
            }
        }

        /// <summary>
        /// This adds the direct child containers first, then the direct child types of the matching
        /// kind. An unsupported entity type throws only after the child containers have been
        /// appended.
        /// </summary>
        private void ExplodeChildren(string entityType, int id, List<Udi> udis)
        {
            udis.AddRange(_helper.GetChildrenContainers(entityType, id).Select(x => x.GetUdi()));

            switch (entityType)
            {
                case Umbraco.Core.Constants.UdiEntityType.DataTypeContainer:
                    udis.AddRange(_helper.GetChildrenDataTypes(id).Select(x => x.GetUdi()));
                    break;
                case Umbraco.Core.Constants.UdiEntityType.DocumentTypeContainer:
                    udis.AddRange(_helper.GetChildrenDocumentTypes(id).Select(x => x.GetUdi()));
                    break;
                case Umbraco.Core.Constants.UdiEntityType.MediaTypeContainer:
                    udis.AddRange(_helper.GetChildrenMediaTypes(id).Select(x => x.GetUdi()));
                    break;
                default:
                    throw new NotSupportedException($"Unsupported entity type: '{entityType}'.");
            }
        }

        /// <summary>
        /// This walks the container tree breadth-first and adds each container's types right after
        /// that container. For example, if A holds type T1 and subfolder B, and B holds T2,
        /// starting at A adds T1, then B, then T2.
        /// </summary>
        private void ExplodeDescendants(string entityType, int id, List<Udi> udis)
        {
            // deal with content types
            ExplodeContentTypeDescendants(entityType, id, udis);

            // deal with containers
            var queue = new Queue<EntityContainer>();
            foreach (var child in _helper.GetChildrenContainers(entityType, id))
                queue.Enqueue(child);
            while (queue.Count > 0)
            {
                var next = queue.Dequeue();
                udis.Add(next.GetUdi());

                // deal with content types
                ExplodeContentTypeDescendants(entityType, next.Id, udis);

                foreach (var child in _helper.GetChildrenContainers(entityType, next.Id))
                    queue.Enqueue(child);
            }
        }
        
        /// <summary>
        /// This picks the type tree that matches the container kind. The same three kinds are
        /// accepted as in ExplodeChildren.
        /// </summary>
        private void ExplodeContentTypeDescendants(string entityType, int id, List<Udi> udis)
        {
            switch (entityType)
            {
                case Umbraco.Core.Constants.UdiEntityType.DataTypeContainer:
                    ExplodeDataTypeDescendants(id, udis);
                    break;
                case Umbraco.Core.Constants.UdiEntityType.DocumentTypeContainer:
                    ExplodeDocumentTypeDescendants(id, udis);
                    break;
                case Umbraco.Core.Constants.UdiEntityType.MediaTypeContainer:
                    ExplodeMediaTypeDescendants(id, udis);
                    break;
                default:
                    throw new NotSupportedException($"Unsupported entity type: '{entityType}'.");
            }
        }

        /// <summary>
        /// This does a breadth-first walk that asks for children of each data type found by its own
        /// id. Types nested under other types are therefore included level by level, after
        /// everything at the level above.
        /// </summary>
        private void ExplodeDataTypeDescendants(int id, List<Udi> udis)
        {
            var queue = new Queue<IDataType>();
            foreach (var child in _helper.GetChildrenDataTypes(id))
                queue.Enqueue(child);
            while (queue.Count > 0)
            {
                var next = queue.Dequeue();
                udis.Add(next.GetUdi());
                foreach (var child in _helper.GetChildrenDataTypes(next.Id))
                    queue.Enqueue(child);
            }
        }

        /// <summary>
        /// This follows the same breadth-first pattern as the data-type walk, over document types.
        /// </summary>
        private void ExplodeDocumentTypeDescendants(int id, List<Udi> udis)
        {
            var queue = new Queue<IContentType>();
            foreach (var child in _helper.GetChildrenDocumentTypes(id))
                queue.Enqueue(child);
            while (queue.Count > 0)
            {
                var next = queue.Dequeue();
                udis.Add(next.GetUdi());
                foreach (var child in _helper.GetChildrenDocumentTypes(next.Id))
                    queue.Enqueue(child);
            }
        }

        /// <summary>
        /// This follows the same breadth-first pattern again, over media types.
        /// </summary>
        private void ExplodeMediaTypeDescendants(int id, List<Udi> udis)
        {
            var queue = new Queue<IMediaType>();
            foreach (var child in _helper.GetChildrenMediaTypes(id))
                queue.Enqueue(child);
            while (queue.Count > 0)
            {
                var next = queue.Dequeue();
                udis.Add(next.GetUdi());
                foreach (var child in _helper.GetChildrenMediaTypes(next.Id))
                    queue.Enqueue(child);
            }
        }
        #endregion

        #region Ranges

        /// <summary>
        /// The sid must parse as an int. The system root id is rejected as an open UDI, and an
        /// unknown id throws ArgumentException.
        /// </summary>
        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            if (!int.TryParse(sid, out var id))
                throw new ArgumentException("Invalid identifier.", nameof(sid));
            if (id == Umbraco.Core.Constants.System.Root)
                throw new NotSupportedException("Open Udi.");

            var entity = _helper.GetContainer(entityType, id);
            if (entity == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));

            return GetRange(entity, selector);
        }

        /// <summary>
        /// This is the Guid form of the lookup above. It also rejects a root UDI and throws
        /// ArgumentException when no container matches.
        /// </summary>
        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);
            if (udi.IsRoot)
                throw new NotSupportedException("Open Udi.");

            var entity = _helper.GetContainer(udi.EntityType, udi.Guid);

            if (entity == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));

            return GetRange(entity, selector);
        }

        /// <summary>
        /// The range is labelled with the container's name. The selector is passed through without
        /// being checked here.
        /// </summary>
        private static NamedUdiRange GetRange(EntityContainer e, string selector)
        {
            return new NamedUdiRange(e.GetUdi(), e.Name, selector);
        }

        #endregion
    }
}
