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
    /// Provides a base class for the media and content type service connectors.
    /// </summary>
    /// <typeparam name="TArtifact">The type of the artifacts used by the service connector.</typeparam>
    /// <typeparam name="TContentType">The entity type for content/media type item.</typeparam>
    public abstract class ContentTypeConnectorBase<TArtifact, TContentType> : ServiceConnectorBase<TArtifact, GuidUdi, ContentTypeConnectorBase<TArtifact, TContentType>.DeployState>, IUniqueIdentifyingServiceConnector
        where TArtifact : ContentTypeArtifactBase
        where TContentType : class, IContentTypeComposition
    {
        /// <summary>
        /// Defines the deployment state for content or media type items.
        /// </summary>
        public class DeployState : ArtifactDeployState<TArtifact, TContentType>
        {
            public bool Created { get; set; }
        }

        private readonly IDataTypeService _dataTypeService;
        private readonly ContainerConnectorHelper _containerHelper;

        #region Content Type Lookup

        /// <summary>
        /// Gets the entity type constant for the connector's content type.
        /// </summary>
        protected abstract string ContentTypeEntityType { get; }

        /// <summary>
        /// Gets the entity type constant for the connector's container.
        /// </summary>
        protected abstract string ContainerEntityType { get; }

        /// <summary>
        /// Gets the content/media type item for a given identifier.
        /// </summary>
        /// <param name="id">The content or media type identifier.</param>
        /// <returns>The content/media item matching the identifier.</returns>
        protected abstract TContentType GetContentType(int id);

        /// <summary>
        /// Gets the content/media type item for a given identifier.
        /// </summary>
        /// <param name="id">The content or media type identifier.</param>
        /// <returns>The content/media item matching the identifier.</returns>
        protected abstract TContentType GetContentType(Guid id);

        /// <summary>
        /// Gets the content/media type item for a given identifier.
        /// </summary>
        /// <param name="alias">The content or media type anlias.</param>
        /// <returns>The content/media item matching the identifier.</returns>
        protected abstract TContentType GetContentType(string alias);

        /// <summary>
        /// Creates a content/media type item.
        /// </summary>
        /// <param name="parentId">The identifier of the item's new parent.</param>
        /// <returns>The newly created content or media item.</returns>
        protected abstract TContentType CreateContentType(int parentId);

        /// <summary>
        /// Moves a content/media item into a container.
        /// </summary>
        /// <param name="contentType">The content or media type item to be moved.</param>
        /// <param name="containerId">The container identifier.</param>
        /// <remarks>A container is represented by its parent id.</remarks>
        protected abstract void MoveContentType(TContentType contentType, int containerId);

        /// <summary>
        /// Saves a content/media item.
        /// </summary>
        /// <param name="contentType">The content or media type item to be saved.</param>
        protected abstract void SaveContentType(TContentType contentType);

        #endregion

        protected ContentTypeConnectorBase(IDataTypeService dataTypeService, ContainerConnectorHelper containerHelper)
        {
            if (dataTypeService == null) throw new ArgumentNullException(nameof(dataTypeService));
            if (containerHelper == null) throw new ArgumentNullException(nameof(containerHelper));
            _dataTypeService = dataTypeService;
            _containerHelper = containerHelper;
        }

        #region ProcessTarget

        /// <inheritdoc/>
        public override DeployState ProcessInit(TArtifact art, IDeployContext context)
        {
            var item = GetContentType(art.Key);

            var created = false;
            if (item == null)
            {
                var other = GetContentType(art.Alias);

                // An existing type with the same alias but a different UDI means the alias is
                // taken by another item; deploying would produce two types with one alias, so the
                // deploy stops with a collision.
                if (other != null && other.GetUdi() != art.Udi)
                    throw new ArtifactCollisionException(art, art.Alias, "{ContentType " + other.GetUdi() + "}");

                // Created at root (-1); pass 0 sets the real parent once all items exist.
                item = CreateContentType(-1);
                // A new type gets the artifact alias plus a per-deploy sequence suffix, e.g.
                // "home__002A", so it cannot clash with an existing alias while other types are
                // still being processed; pass 2 sets the real alias.
                item.Alias = art.Alias + "__" + context.NextSeq().ToString("X4");
                // The key must be set before saving so the new type takes the artifact's identity;
                // a later lookup by key in ProcessInit then finds it instead of creating another
                // copy.
                item.Key = art.Key; // trigger unique alias
                item.Name = art.Name; // requires alias to be set
                SaveContentType(item);
                created = true;
            }

            return new DeployState
            {
                Artifact = art,
                Entity = item,
                Connector = this,

                Created = created,
                NextPass = 0
            };
        }

        /// <inheritdoc />
        public override void Process(DeployState state, IDeployContext context, int pass)
        {
            switch (pass)
            {
                // move
                case 0:
                    // get identifier of the parent, if any;
                    // if an identifier is supplied, then we expect that the parent exists
                    // and was properly created - otherwise we'll throw because we just
                    // can't move items. If no identifier is supplied, then the item
                    // is either at root or not included into the artifacts set, so just
                    // ignore nad don't move it.
                    var ptarg = GetParentId(state.Artifact, false);
                    // A newly created type has no groups or properties to reconcile, so it skips
                    // pass 1 and goes straight to pass 2. Its parent is only assigned, not moved,
                    // since it has no content yet.
                    if (state.Created)
                    {
                        if (ptarg.Success)
                            state.Entity.ParentId = ptarg.Result;
                        // Pass 2 is reached in a later round, after every artifact has finished
                        // pass 0, so parents and siblings exist when allowed children and
                        // compositions are resolved.
                        state.NextPass = 2;
                    }
                    else // move?
                    {
                        // Moving is only done when the parent actually changed; a failed lookup
                        // (ensure false) leaves the item where it is instead of throwing.
                        if (ptarg.Success && state.Entity.ParentId != ptarg.Result)
                        {
                            MoveContentType(state.Entity, ptarg.Result);
                        }
                        state.NextPass = 1;
                    }
                    break;
                case 1:
                    Pass1(state, context);
                    state.NextPass = 2;
                    break;
                case 2:
                    Pass2(state);
                    SaveContentType(state.Entity);
                    state.NextPass = -1;
                    break;
                default:
                    throw new InvalidOperationException(string.Format("Invalid pass {0}.", pass));
            }
        }

        private void Pass1(DeployState state, IDeployContext context)
        {
            // get rid of known unknowns - and after that we should be able to just map
            state.Entity.Alias = state.Entity.Alias + "__" + context.NextSeq().ToString("X4");

            // ensure that all composition content types exist as content types
            // (media probably does not need this but content does)
            foreach (var art in state.Artifact.CompositionContentTypes)
                art.EnsureType(ContentTypeEntityType);

            // keep only the composition content types that are in the artifact
            var compositionContentTypes = state.Entity.ContentTypeComposition.Where(x => state.Artifact
                .CompositionContentTypes.Any(y => x.Key == y.Guid));
            // Compositions not listed in the artifact are removed now, before pass 2 adds the new
            // ones, so properties that came from dropped compositions cannot clash with incoming
            // ones.
            state.Entity.ContentTypeComposition = compositionContentTypes;

            // keep only the property types, not in any group, that are in the artifact
            var nogroupPropertyTypes = state.Entity.NoGroupPropertyTypes
                .Where(x => state.Artifact.PropertyTypes.Any(y => y.Key == x.Key));
            // Ungrouped properties whose key is not in the artifact are deleted here; matching is
            // by key, not alias.
            state.Entity.NoGroupPropertyTypes = nogroupPropertyTypes;

            // keep only the property types, within groups, that are in the artifact,
            // with temp. aliases (will be reset at pass 2)
            var allArtGroupPropertyTypes = state.Artifact.PropertyGroups.SelectMany(x => x.PropertyTypes);
            // Groups themselves are kept even if they are absent from the artifact; pass 2
            // replaces the whole group collection.
            foreach (var g in state.Entity.PropertyGroups)
            {
                // Properties are matched against every artifact group, not only the group of the
                // same key, so a property moving between tabs keeps its identity and data.
                nogroupPropertyTypes = g.PropertyTypes
                    .Where(x => allArtGroupPropertyTypes.Any(y => x.Key == y.Key))
                    .Select(x =>
                    {
                        // This projection runs lazily, once when the PropertyTypeCollection is
                        // built; enumerating it again would append another suffix.
                        x.Alias = x.Alias + "__" + context.NextSeq().ToString("X4");
                        return x;
                    });
                // Only the temporary aliases and the removals are saved here; names, data types
                // and order are applied in pass 2.
                g.PropertyTypes = new PropertyTypeCollection(nogroupPropertyTypes);
            }

            // and save
            SaveContentType(state.Entity);
        }

        /// <summary>
        /// Pass 2.
        /// </summary>
        /// <param name="state">The deployment state.</param>
        /// <remarks>everything but moving around (dealt with at pass 0)</remarks>
        protected virtual void Pass2(DeployState state)
        {
            var art = state.Artifact;
            var contentType = state.Entity;

            // properties & co
            contentType.Name = art.Name;
            contentType.Icon = art.Icon;
            contentType.Thumbnail = art.Thumbnail;
            contentType.Alias = art.Alias;
            contentType.Description = art.Description;
            contentType.IsContainer = art.IsContainer;
            contentType.AllowedAsRoot = art.AllowedAtRoot;

            var sortOrder = 0;
            contentType.AllowedContentTypes = art.AllowedChildContentTypes.Select(x =>
                {
                    x.EnsureType(ContentTypeEntityType);
                    // A type listed as its own allowed child is saved first, so the lookup below
                    // finds it with its current state and id.
                    if (x.Guid == contentType.Key) // circular dependencies
                        SaveContentType(contentType);
                    var ac = GetContentType(x.Guid);
                    // Allowed children are resolved on the target by GUID; every child must
                    // already exist there, which the pass order provides because all types are
                    // created in ProcessInit.
                    if (ac == null)
                    {
                        throw new EnvironmentException($"Document type {x.Guid} not found! This document type is listed as an allowed child content type of parent document type {contentType.Name} with id: {contentType.Id}, and guid: {contentType.Key}");
                        
                    }
                    // Sort order follows the artifact order, starting at 0, e.g. three children
                    // get 0, 1 and 2.
                    return new ContentTypeSort(ac.Id, sortOrder++){ Alias = ac.Alias };
                })
                .WhereNotNull()
                .ToArray();

            // compositions
            var compo = art.CompositionContentTypes.Select(x =>
                {
                    x.EnsureType(ContentTypeEntityType);
                    var ac = GetContentType(x.Guid);
                    if (ac == null)
                    {
                        throw new EnvironmentException($"Document type {x.Guid} not found! This document type is listed as a composition on document type {contentType.Name} with id: {contentType.Id}, and guid: {contentType.Key}");
                    }
                    return (IContentTypeComposition) ac;
                })
                .ToArray();
            contentType.ContentTypeComposition = compo;

            // groups
            var groups = new List<PropertyGroup>();
            foreach (var artPropertyGroup in art.PropertyGroups)
            {
                // find existing group
                var group = contentType.PropertyGroups.FirstOrDefault(x => x.Key == artPropertyGroup.Key);

                // Groups are matched by key; a missing one is created new. Any target group not in
                // the artifact is dropped when the collection is replaced below.
                if (group == null)
                    group = new PropertyGroup { Key = artPropertyGroup.Key };

                // update
                group.Name = artPropertyGroup.Name;
                group.SortOrder = artPropertyGroup.SortOrder;
                // Map reuses existing property types by key so their ids and stored values carry
                // over.
                group.PropertyTypes = new PropertyTypeCollection(Map(artPropertyGroup.PropertyTypes, contentType));
                groups.Add(group);
            }
            contentType.PropertyGroups = new PropertyGroupCollection(groups);

            // unassigned properties
            contentType.NoGroupPropertyTypes = Map(art.PropertyTypes, contentType).ToArray();
        }

        /// <summary>
        /// With ensure false a missing parent gives a failed attempt instead of an exception; a
        /// null parent is success with -1, meaning root.
        /// </summary>
        private Attempt<int> GetParentId(TArtifact art, bool ensure = true)
        {
            var parentId = -1;

            if (art.Parent == null) return Attempt.Succeed(parentId);
            
            art.Parent.EnsureType(ContentTypeEntityType, ContainerEntityType);

            // Since the parent can be either a content type or a container
            // The current implementation will start by looking in the content types table
            // to find the new parent before going to the container table. This could be an
            // issue if the respective identifiers are the same. However, GUIDs will be used exclusively.

            if (art.Parent.EntityType == ContentTypeEntityType)
            {
                // Content or media types
                var parent = GetContentType(art.Parent.Guid);
                if (parent == null)
                {
                    if (ensure == false) return Attempt<int>.Fail();
                    throw new EnvironmentException("Could not get content type with id " + art.Parent.Guid + ".");
                }
                parentId = parent.Id;
            }
            else
            {
                // Content or media containers
                var container = _containerHelper.GetContainer(art.Parent.EntityType, art.Parent.Guid);
                if (container == null)
                {
                    if (ensure == false) return Attempt<int>.Fail();
                    throw new EnvironmentException("Could not get container with id " + art.Parent.Guid + ".");
                }
                parentId = container.Id;
            }

            return Attempt.Succeed(parentId);
        }

        /// <summary>
        /// Shared by both passes' results: a null list maps to empty. Each property's data type
        /// must exist on the target, found by GUID, or the deploy stops.
        /// </summary>
        private IEnumerable<PropertyType> Map(IEnumerable<ContentTypeArtifactBase.PropertyType> propertyTypes, IContentTypeBase contentType)
        {
            return propertyTypes.NullAsEmpty().Select(x =>
            {
                x.DataType.EnsureType("data-type");
                var ptype = contentType.PropertyTypes.FirstOrDefault(y => y.Key == x.Key); // may be null

                var pdt = _dataTypeService.GetDataTypeDefinitionById(x.DataType.Guid);
                if (pdt == null)
                {
                    throw new EnvironmentException($"Could not get data type with id '{x.DataType.Guid}' for the property '{x.Name}' on the content type '{contentType.Name}'");
                }

                if (ptype == null)
                {
                    ptype = new PropertyType(pdt, x.Alias) {Key = x.Key};
                }
                else
                {
                    // The data type id is only assigned when it changes, to avoid marking the
                    // property dirty needlessly.
                    if (ptype.DataTypeDefinitionId != pdt.Id)
                        ptype.DataTypeDefinitionId = pdt.Id;

                    ptype.Alias = x.Alias;
                }

                ptype.Description = x.Description;
                ptype.Mandatory = x.Mandatory;
                ptype.Name = x.Name;
                ptype.SortOrder = x.SortOrder;
                ptype.ValidationRegExp = x.Validation;

                return ptype;
            });
        }

        #endregion

        #region ProcessSource

        /// <summary>
        /// Maps the content type.
        /// </summary>
        /// <param name="art">The resulting artifact.</param>
        /// <param name="contentType">The source content type.</param>
        /// <param name="dependencies"></param>
        /// <remarks>
        /// <para>It is the responsibility of the caller to ensure that <paramref name="art"/> is valued except
        /// for the properties resulting from the mapping itself.</para>
        /// </remarks>
        protected void Map(ContentTypeArtifactBase art, IContentTypeComposition contentType, ICollection<ArtifactDependency> dependencies)
        {
            art.Name = contentType.Name;
            art.Icon = contentType.Icon;
            art.Thumbnail = contentType.Thumbnail;
            art.Alias = contentType.Alias;
            // An empty description is stored as null so source and target produce the same
            // checksum whether the field was blank or unset.
            art.Description = contentType.Description == string.Empty ? null : contentType.Description;
            art.IsContainer = contentType.IsContainer;
            art.AllowedAtRoot = contentType.AllowedAsRoot;

            // Parent ids of 0 or less (root is -1) mean no parent. A positive id is tried first as
            // a content type, then as a container.
            if (contentType.ParentId > 0)
            {
                var parent = GetContentType(contentType.ParentId);
                if (parent != null)
                {
                    art.Parent = parent.GetUdi();
                }
                else
                {
                    var container = _containerHelper.GetContainer(ContainerEntityType, contentType.ParentId);
                    if (container == null)
                        throw new EnvironmentException("Could not find parent with id " + contentType.ParentId + ".");
                    art.Parent = container.GetUdi();
                    // A container parent must exist on the target before the type, so it is
                    // recorded as an ordered dependency; a content type parent is not added here.
                    dependencies.Add(new ArtifactDependency(art.Parent, true, ArtifactDependencyMode.Match));
                }
            }

            art.AllowedChildContentTypes = contentType.AllowedContentTypes
                .Select(x =>
                {
                    var y = GetContentType(x.Id.Value);
                    if (y == null)
                        throw new EnvironmentException($"Could not find child content type with alias {x.Alias}.");
                    return y;
                })
                .OrderBy(x => x.Key)
                .Select(x => x.GetUdi())
                .ToArray();
            // Allowed children are dependencies without ordering (false), since types may allow
            // each other in a cycle; pass 2 resolves them after all exist.
            foreach (var dependency in art.AllowedChildContentTypes.Select(x => new ArtifactDependency(x, false, ArtifactDependencyMode.Match)))
                dependencies.Add(dependency);

            art.PropertyGroups = contentType.PropertyGroups
                .Select(x =>
                {
                    var propertyGroup = Map(x);
                    propertyGroup.PropertyTypes = x.PropertyTypes
                        .OrderBy(y => y.Key)
                        .Select(y => Map(y, dependencies))
                        .ToArray();
                    return propertyGroup;
                })
                .OrderBy(x => x.Key)
                .ToArray();

            art.PropertyTypes = contentType.NoGroupPropertyTypes
                .OrderBy(x => x.Key)
                .Select(x => Map(x, dependencies))
                .ToArray();

            var compositionContentTypeUdis = new List<GuidUdi>();

            foreach (var compoContent in contentType.ContentTypeComposition.OrderBy(x => x.Key))
            {
                compositionContentTypeUdis.Add(compoContent.GetUdi());

                // Compositions must be deployed before this type, since their properties are
                // inherited.
                dependencies.Add(new ArtifactDependency(compoContent.GetUdi(), true, ArtifactDependencyMode.Match));
            }
            art.CompositionContentTypes = compositionContentTypeUdis.ToArray();
        }

        private ContentTypeArtifactBase.PropertyGroup Map(PropertyGroup propertyGroup)
        {
            return new ContentTypeArtifactBase.PropertyGroup
            {
                Key = propertyGroup.Key,
                Name = propertyGroup.Name,
                SortOrder = propertyGroup.SortOrder,
            };
        }

        private ContentTypeArtifactBase.PropertyType Map(PropertyType propertyType, ICollection<ArtifactDependency> dependencies)
        {
            var artifactpropertyType = new ContentTypeArtifactBase.PropertyType
            {
                Key = propertyType.Key,
                Alias = propertyType.Alias,
                Description = propertyType.Description,
                Mandatory = propertyType.Mandatory,
                Name = propertyType.Name,
                SortOrder = propertyType.SortOrder,
                Validation = propertyType.ValidationRegExp
            };

            // Each property's data type becomes an ordered dependency so it exists on the target
            // before Map in pass 2 looks it up.
            var dataType = _dataTypeService.GetDataTypeDefinitionById(propertyType.DataTypeDefinitionId);
            artifactpropertyType.DataType = dataType.GetUdi();
            dependencies.Add(new ArtifactDependency(artifactpropertyType.DataType, true, ArtifactDependencyMode.Match));

            return artifactpropertyType;
        }

        #endregion

        #region Compare

        /// <inheritdoc/>
        public override bool Compare(TArtifact art1, TArtifact art2, ICollection<Difference> differences = null)
        {
            if (art1 == null || art2 == null)
            {
                if (differences != null)
                    differences.Add(new Difference("Content type does not exist in " + (art1 == null ? "source" : "target") + " environment."));
                return false;
            }

            // Equal checksums end the comparison; when no collection is passed, only the boolean
            // is computed.
            var equals = art1.Checksum == art2.Checksum;

            if (equals || differences == null)
                return equals;

            // add differences

            if (art1.Name != art2.Name)
                differences.Add(new Difference("Name is different."));

            if (art1.Icon != art2.Icon)
                differences.Add(new Difference("Icon is different."));

            if (art1.Thumbnail != art2.Thumbnail)
                differences.Add(new Difference("Thumbnail is different."));

            if (art1.Alias != art2.Alias)
                differences.Add(new Difference("Alias is different."));

            if (art1.Description != art2.Description)
                differences.Add(new Difference("Description is different."));

            if (art1.AllowedAtRoot != art2.AllowedAtRoot)
                differences.Add(new Difference("Allowed at root is different."));

            if (art1.IsContainer != art2.IsContainer)
                differences.Add(new Difference("IsContainer is different."));
          
            if (art1.Parent != art2.Parent)
                differences.Add(new Difference("Parent is different."));

            // Children and compositions are compared as sets: same count and every item of art1
            // present in art2, so order does not matter.
            if (art1.AllowedChildContentTypes.Count() != art2.AllowedChildContentTypes.Count() ||
                art1.AllowedChildContentTypes.Any(x => !art2.AllowedChildContentTypes.Contains(x)))
                differences.Add(new Difference("Allowed child content types are different."));
            
            if (art1.CompositionContentTypes.Count() != art2.CompositionContentTypes.Count() ||
                art1.CompositionContentTypes.Any(x => !art2.CompositionContentTypes.Contains(x)))
                differences.Add(new Difference("Selected composition content types are different."));

            // Property-level details are only listed when both sides have the same keys; otherwise
            // one summary difference is reported.
            if (art1.PropertyTypes.Count() != art2.PropertyTypes.Count() || art1.PropertyTypes.Any(x => art2.PropertyTypes.All(y => y.Key != x.Key)))
                differences.Add(new Difference("One or more property types are different."));
            else
                Compare(art1.PropertyTypes, art2.PropertyTypes, differences);

            if (art1.PropertyGroups.Count() != art2.PropertyGroups.Count() || art1.PropertyGroups.Any(x => art2.PropertyGroups.All(y => y.Key != x.Key)))
                differences.Add(new Difference("One or more tabs are missing."));
            else
            {
                foreach (var g1 in art1.PropertyGroups)
                {
                    var g2 = art2.PropertyGroups.First(x => x.Key == g1.Key);
                    if (g1.Name != g2.Name || g1.SortOrder != g2.SortOrder)
                    {
                        differences.Add(new Difference($"Tab '{g1.Name}' ({g1.Key}) is different."));
                    }
                    else
                    {
                        Compare(g1.PropertyTypes, g2.PropertyTypes, differences, g1.Key.ToString());
                    }
                }
            }

            // The checksum may cover data the field checks here miss; the raw checksum JSON, when
            // both are present, shows where they differ.
            if (!differences.Any())
            {
                // this should never happen but has
                differences.Add(new Difference("No differences found, but checksums differ."));
                if(!string.IsNullOrWhiteSpace(art1.ChecksumJson) && !string.IsNullOrWhiteSpace(art2.ChecksumJson))
                {
                    differences.Add(new Difference($"Source checksum json: {art1.ChecksumJson}"));
                    differences.Add(new Difference($"Target checksum json: {art2.ChecksumJson}"));
                }
            }

            // Reaching here means the checksums differ, so the result is always false.
            return false;
        }

        private static void Compare(IEnumerable<ContentTypeArtifactBase.PropertyType> pp1, IEnumerable<ContentTypeArtifactBase.PropertyType> pp2, ICollection<Difference> differences, string g = null)
        {
            foreach (var p1 in pp1)
            {
                var p2 = pp2.FirstOrDefault(x => x.Key == p1.Key);
                if (p2 == null)
                {
                    differences.Add(new Difference($"Property type '{p1.Alias}' does not exist on target ({GetKeys(g, p1.Key)})."));
                    continue;
                }

                if (p1.Alias != p2.Alias || p1.DataType != p2.DataType || p1.Description != p2.Description || p1.Mandatory != p2.Mandatory || p1.Name != p2.Name ||
                    p1.SortOrder != p2.SortOrder || p1.Validation != p2.Validation)
                {
                    differences.Add(new Difference($"Property type '{p1.Alias}' is different ({GetKeys(g, p1.Key)})."));
                }
            }

            // The second loop only reports properties missing on the source; differing ones were
            // already reported by the first loop.
            foreach (var p2 in pp2)
            {
                var p1 = pp1.FirstOrDefault(x => x.Key == p2.Key);
                if (p1 == null)
                {
                    differences.Add(new Difference($"Property type '{p2.Alias}' does not exist on source ({GetKeys(g, p2.Key)})."));
                    continue;
                }
            }
        }

        private static string GetKeys(string g, Guid key)
        {
            var keys = "";
            if (g != null) keys += "group " + g + ", ";
            keys += "ppty " + key;
            return keys;
        }

        #endregion
        
        #region IUniqueIdentifyingServiceConnector

        public string GetUniqueIdentifier(IArtifact artifact)
        {
            var art = artifact as ContentTypeArtifactBase;
            // Alias is the identifier used to detect the same type across environments, matching
            // the alias collision check in ProcessInit.
            if (artifact is ContentTypeArtifactBase == false)
                throw new InvalidEntityTypeException($"Unexpected entity type \"{artifact.GetType().FullName}\".");

            return art.Alias;
        }

        #endregion

    }
}
