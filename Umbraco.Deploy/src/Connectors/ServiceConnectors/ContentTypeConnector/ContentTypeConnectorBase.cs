using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Serialization;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Events;
using Umbraco.Core.Models;
using Umbraco.Core.Models.Entities;
using Umbraco.Core.Services;
using Umbraco.Core.Services.Changes;
using Umbraco.Core.Strings;
using Umbraco.Deploy.Artifacts.ContentType;
using Umbraco.Deploy.Connectors.ServiceConnectors.Services;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Extensions;

namespace Umbraco.Deploy.Connectors.ServiceConnectors.ContentTypeConnector
{
    /// <summary>
    /// A base class for content-type connectors.
    /// </summary>
    /// <typeparam name="TArtifact">The artifact type.</typeparam>
    /// <typeparam name="TContentType">The specific entity type.</typeparam>
    public abstract class ContentTypeConnectorBase<TArtifact, TContentType> : ServiceConnectorBase<TArtifact, GuidUdi, ContentTypeConnectorBase<TArtifact, TContentType>.DeployState>, IUniqueIdentifyingServiceConnector
        where TArtifact : ContentTypeArtifactBase
        where TContentType : class, IContentTypeComposition
    {
        // dependencies
        private readonly IDataTypeService _dataTypeService;
        protected abstract string ContentTypeEntityType { get; }
        protected abstract string ContainerEntityType { get; }

        private readonly IContainerConnectorHelper _containerHelper;

        protected ContentTypeConnectorBase(IDataTypeService dataTypeService, IContainerConnectorHelper containerHelper)
        {
            _dataTypeService = dataTypeService;
            _containerHelper = containerHelper;
        }

        [Obsolete("Inherit from ContentTypeConnectorBase2<TArtifact, TContentType> and override the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        protected abstract TContentType GetContentType(int id);
        [Obsolete("Inherit from ContentTypeConnectorBase2<TArtifact, TContentType> and override the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        protected abstract TContentType GetContentType(Guid id);
        [Obsolete("Inherit from ContentTypeConnectorBase2<TArtifact, TContentType> and override the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        protected abstract TContentType GetContentType(string alias);
        protected abstract TContentType CreateContentType(int parentId);
        protected abstract void MoveContentType(TContentType contentType, int containerId);
        protected abstract void SaveContentType(TContentType contentType);

        protected virtual void SetTypeSpecificPropertyTypesOnArtifact(ContentTypeArtifactBase artifact, IContentTypeComposition contentType)
        { }

        protected virtual void SetTypeSpecificPropertyTypesOnEntity(TContentType contentType, TArtifact artifact)
        { }



        public override DeployState ProcessInit(TArtifact art, IDeployContext context)
        {
            // look for an existing entity for that artifact
            // no support for changing types
            var entity = GetContentType(art.Key);
            return new DeployState
            {
                Artifact = art,
                Entity = entity,
                Connector = this,
                NextPass = 0
            };
        }

        public override void Process(DeployState state, IDeployContext context, int pass)
        {
            switch (pass)
            {
                // Pass 0 runs for every artifact before any pass 1, so all types exist and sit
                // under their parents before compositions and allowed children are wired up.
                case 0:
                    // prepare
                    // only do the hierarchical move & create here
                    // the rest is done in pass 1
                    // because we cannot proceed with the rest before all content types are moved

                    // before anything else, let's deal with the alias-problem
                    // if the alias is the same and the key is different, we have a collision
                    // BEWARE! cannot normal-save a conflicting item under the same transaction
                    // so create it, save it and reload it

                    // is there a content type with the same alias?
                    if (state.Entity == null)
                    {
                        var existing = GetContentType(state.Artifact.Alias);
                        // An alias match whose UDI differs from the incoming one is a different
                        // type on this environment, so the import stops with a collision rather
                        // than overwrite or rename it.
                        if (existing != null && existing.GetUdi() != state.Artifact.Udi)
                        {
                            // we have a collision
                            throw new ArtifactCollisionException(state.Artifact, state.Artifact.Alias, "{ContentType " + existing.GetUdi() + "}");
                        }
                        // Created at root first because the real parent may not exist yet; the
                        // parent is set below only when it can already be resolved.
                        var contentType = CreateContentType(Constants.System.Root); // temp create at root
                        // The placeholder gets a suffixed alias so it can be saved while another
                        // type may still hold the real alias; pass 2 restores the artifact alias.
                        // The sequence value is shown as at least four uppercase hex digits, so 26
                        // becomes "001A" and the alias reads like "home__001A".
                        contentType.Alias = state.Artifact.Alias + "__" + context.NextSeq().ToString("X4");
                        contentType.Key = state.Artifact.Key;
                        contentType.Name = state.Artifact.Name;
                        // The save happens before the hierarchy and properties are known, so the
                        // entity exists with its final key and other artifacts in the same deploy
                        // can resolve it by guid in later passes.
                        SaveContentType(contentType); // save it, but do NOT process the artifact
                                                    // so it enters here again on a 2nd pass

                        // ok, continue
                        state.Entity = contentType;
                        // Marks the entity as new so this pass skips the move and jumps straight
                        // to pass 2.
                        state.Created = true;
                    }

                    // get the parent id or create it beneath root
                    var attempt = GetParentId(state.Artifact, false);
                    if (state.Created)
                    {
                        // set only if we already know it
                        if (attempt.Success)
                            state.Entity.ParentId = attempt.Result;
                        // A new type has no old aliases or stale properties that could clash, so
                        // the renaming pass is skipped.
                        state.NextPass = 2; // no need for a pass 1, it's new
                    }
                    else
                    {
                        // move if necessary
                        if (attempt.Success)
                            if (state.Entity.ParentId != attempt.Result)
                                MoveContentType(state.Entity, attempt.Result);
                        // An existing type may have aliases that swap with those of other types in
                        // this deploy, so it must go through the temporary renaming in pass 1
                        // before pass 2 sets final values.
                        state.NextPass = 1 ; // we need a pass 1, for content types are problematic
                    }
                    break;

                case 1:
                    // first step of processing - work with the alias
                    Pass1(state, context);
                    state.NextPass = 2; // move to second step
                    break;

                case 2:
                    // second step of processing - process properties and save
                    Pass2(state);
                    SaveContentType(state.Entity);
                    // -1 tells the caller that this artifact needs no further passes.
                    state.NextPass = -1; // it is done
                    break;

                default:
                    // Only passes 0, 1 and 2 exist; any other value comes from a wrong NextPass.
                    throw new InvalidOperationException($"Invalid pass {pass}.");
            }
        }

        /// <summary>
        /// Pass 1 suffixes the type alias and the grouped property aliases, drops compositions and
        /// properties the artifact no longer lists, and saves, so pass 2 can assign final aliases
        /// without a unique-alias clash.
        /// </summary>
        private void Pass1(DeployState state, IDeployContext context)
        {
            // because alias MUST be unique, and we cannot risk aliases to cross each other
            // (ie cannot risk making b become a while a become b) we must do differently:
            // step 1: a becomes a1, b becomes b1
            // step 2: a1 become a, b1 become b
            // and when adding an alias, we just need to ensure that it won't crash
            state.Entity.Alias += "__" + context.NextSeq().ToString("X4");

            // set content types
            foreach (var x in state.Artifact.CompositionContentTypes)
                x.EnsureType(ContentTypeEntityType); // or exception
            // Compositions not listed in the artifact are removed now; the full list, including
            // new ones, is only set in pass 2.
            state.Entity.ContentTypeComposition = (from x in state.Entity.ContentTypeComposition
                                                   where state.Artifact.CompositionContentTypes.Any(y => x.Key == y.Guid)
                                                   select x).ToList();

            // remove obsolete property types
            state.Entity.NoGroupPropertyTypes = state.Entity.NoGroupPropertyTypes
                .Where(x => state.Artifact.PropertyTypes.Any(y => x.Key == y.Key)).ToList();
            // Grouped property types are matched by key across all artifact tabs, so a property
            // that moved to another tab is kept here and not deleted.
            var allArtGroupPropertyTypes = state.Artifact.PropertyGroups.SelectMany(x => x.PropertyTypes);
            foreach (var group in state.Entity.PropertyGroups)
            {
                // The whole collection is rebuilt because dropped properties must leave the group
                // before the save below.
                group.PropertyTypes = new PropertyTypeCollection(false, group.PropertyTypes
                    .Where(x => allArtGroupPropertyTypes.Any(y => x.Key == y.Key))
                    .Select(x =>
                    {
                        // Only grouped property types get a temporary alias; no-group ones keep
                        // their alias until pass 2.
                        x.Alias += "__" + context.NextSeq().ToString("X4");
                        return x;
                    }).ToList());
            }
            SaveContentType(state.Entity);
        }

        /// <summary>
        /// Pass 2 writes every artifact value onto the entity; the caller saves it after this
        /// returns. Overrides should keep the order: compositions before property groups, then
        /// type-specific properties last.
        /// </summary>
        protected virtual void Pass2(DeployState state)
        {
            var art = state.Artifact;
            var ct = state.Entity;

            // map basic infos
            ct.Name = art.Name;
            ct.Icon = art.Icon;
            ct.Thumbnail = art.Thumbnail;
            ct.Alias = art.Alias;
            ct.Description = art.Description;
            ct.IsContainer = art.IsContainer;
            ct.AllowedAsRoot = art.Permissions.AllowedAtRoot;

            ct.IsElement = art.Permissions.IsElementType;
            // Variation is skipped when the state was told not to process it, leaving the target's
            // current setting.
            if (state.ProcessVariations)
            {
                ct.Variations = art.Permissions.GetContentVariationPermission();
            }

            // map allowed types
            var i = 0; // sortOrder
            ct.AllowedContentTypes = art.Permissions.AllowedChildContentTypes.Select(x =>
            {
                x.EnsureType(ContentTypeEntityType); // or exception
                // A type listed as its own allowed child is saved first so the lookup below can
                // find it by guid.
                if (x.Guid == ct.Key)
                {
                    // save the content type
                    // it causes an error because it refers to itself?
                    SaveContentType(ct);
                }
                var childContentType = GetContentType(x.Guid);
                // Any allowed child must already exist on this environment; pass 0 of every
                // artifact has run by now, so a miss means it is not part of this deploy either.
                if (childContentType == null)
                {
                    throw new EnvironmentException("Document type " + x.Guid + " not found! This document type is listed as an allowed child content type of parent document type " + ct.Name + " with id: " + ct.Id + ", and guid: " + ct.Key);
                }
                // the alias is set explicitly on the sort item
                return new ContentTypeSort(childContentType.Id, i++) { Alias = childContentType.Alias };
            }).WhereNotNull().ToArray();

            // map compositions
            var compositions = art.CompositionContentTypes.Select(x =>
            {
                x.EnsureType(ContentTypeEntityType); // or exception
                var cx = GetContentType(x.Guid);
                if (cx == null)
                {
                    throw new EnvironmentException("Document type " + x.Guid + " not found! This document type is listed as a composition on document type " + ct.Name + " with id: " + ct.Id + ", and guid: " + ct.Key);
                }
                return cx;
            }).ToArray();
            // Compositions are set before properties so inherited property types are known when
            // groups are rebuilt.
            ct.ContentTypeComposition = compositions;

            // map property groups and types
            var propertyGroups = new List<PropertyGroup>();
            // The snapshot is taken once, before groups are replaced, so property types can be
            // reused by key even if they change group.
            var propertyTypes = ct.PropertyTypes.ToList(); // all of them

            foreach (var artPropertyGroup in art.PropertyGroups) // all tabs
            {
                var propertyTypesCollection = new PropertyTypeCollection(false, Map(artPropertyGroup.PropertyTypes, ct.Name, propertyTypes));

                // Groups are matched by key; a missing key makes a new group, and groups the
                // artifact does not list are dropped when the collection is replaced below.
                var propertyGroup = ct.PropertyGroups.FirstOrDefault(x => x.Key == artPropertyGroup.Key);
                if (propertyGroup != null)
                {
                    propertyGroup.PropertyTypes = propertyTypesCollection;
                }
                else
                {
                    propertyGroup = new PropertyGroup(propertyTypesCollection)
                    {
                        Key = artPropertyGroup.Key
                    };
                }

                propertyGroup.Name = artPropertyGroup.Name;
                propertyGroup.SortOrder = artPropertyGroup.SortOrder;
                UmbracoCmsCompatibility.SetPropertyGroupType(propertyGroup, artPropertyGroup.Type);

                // An empty artifact alias leaves the group alias as it is.
                if (!string.IsNullOrEmpty(artPropertyGroup.Alias))
                {
                    UmbracoCmsCompatibility.SetAlias(propertyGroup, artPropertyGroup.Alias);
                }

                propertyGroups.Add(propertyGroup);
            }

            ct.PropertyGroups = new PropertyGroupCollection(propertyGroups);

            // map not-in-tabs properties too
            ct.NoGroupPropertyTypes = Map(art.PropertyTypes, ct.Name, propertyTypes).ToArray(); // nota: will discard existing ones...

            // Called last so type-specific settings override anything mapped above.
            SetTypeSpecificPropertyTypesOnEntity(state.Entity, state.Artifact);
        }

        /// <summary>
        /// Gets a content type or container parent id.
        /// </summary>
        /// <param name="art">The artifact.</param>
        /// <param name="ensure">A value indicating whether to ensure the parent exists (on this environment).</param>
        /// <returns>The content type or container parent id.</returns>
        private Attempt<int> GetParentId(TArtifact art, bool ensure = true)
        {
            // -1 stands for root here, both as default and as the success value when the artifact
            // has no parent.
            const int RootParentId = -1;
            var id = RootParentId;

            // -1 is root, else get the id
            if (art.Parent == null)
                return Attempt.Succeed(id);

            // The parent must be either a content type or a container of the matching kind, else
            // EnsureType throws.
            art.Parent.EnsureType(ContentTypeEntityType, ContainerEntityType);

            if (art.Parent.EntityType == ContentTypeEntityType)
            {
                var parent = GetContentType(art.Parent.Guid);
                if (parent == null)
                {
                    if (ensure == false)
                        return Attempt<int>.Fail();

                    throw new EnvironmentException("Could not get content type with id " + art.Parent.Guid + ".");
                }
                id = parent.Id;
            }
            else
            {
                var container = _containerHelper.GetContainer(art.Parent.EntityType, art.Parent.Guid);
                if (container == null)
                {
                    if (ensure == false)
                        return Attempt<int>.Fail();

                    throw new EnvironmentException("Could not get container with id " + art.Parent.Guid + ".");
                }
                id = container.Id;
            }
            return Attempt.Succeed(id);
        }

        /// <summary>
        /// Reuses an existing property type by key so its identity and stored values stay, or
        /// creates one; an unknown data type guid throws. A null list maps to an empty sequence.
        /// </summary>
        private IEnumerable<PropertyType> Map(IEnumerable<ContentTypeArtifactBase.PropertyType> propertyTypes, string contentTypeName, IEnumerable<PropertyType> existingPropertyTypes)
        {
            return propertyTypes.NullAsEmpty().Select(x =>
            {
                // beware! dataTypeId is a weak reference (by int) but content type properties use a strong reference (by guid)
                x.DataType.EnsureType(Constants.UdiEntityType.DataType); // or exception
                var existingPropertyType = existingPropertyTypes.FirstOrDefault(y => y.Key == x.Key);

                var dataType = _dataTypeService.GetDataType(x.DataType.Guid);
                if (dataType == null)
                    throw new EnvironmentException(string.Format("Could not get data type with id '{0}' for the property '{1}' on the content type '{2}'", x.DataType.Guid, x.Name, contentTypeName));
                if (existingPropertyType == null)
                {
                    existingPropertyType = new PropertyType(dataType, x.Alias)
                    {
                        Key = x.Key
                    };
                }
                else
                {
                    // Only set when it differs, so an unchanged data type is not marked dirty.
                    if (existingPropertyType.DataTypeId != dataType.Id)  // only if it has changed
                        existingPropertyType.DataTypeId = dataType.Id;
                    existingPropertyType.Alias = x.Alias;
                }

                // match
                existingPropertyType.Description = x.Description;
                existingPropertyType.Mandatory = x.Mandatory;
                existingPropertyType.Name = x.Name;
                existingPropertyType.SortOrder = x.SortOrder;
                existingPropertyType.ValidationRegExp = x.Validation;
                existingPropertyType.Variations = x.GetContentVariation();

                // moved here so the new functionality can be cleanly separated
                // while retaining the original behaviour and functionality
                UmbracoCmsCompatibility.SetLabelOnTop(existingPropertyType, x.LabelOnTop);
                UmbracoCmsCompatibility.SetMandatoryMessage(existingPropertyType, x.MandatoryMessage);
                UmbracoCmsCompatibility.SetValidationRegExpMessage(existingPropertyType, x.ValidationMessage);

                return existingPropertyType;
            });
        }

        /// <summary>
        /// Fills an artifact from an entity and adds every type, container and data type it relies
        /// on to dependencies.
        /// </summary>
        protected void Map(ContentTypeArtifactBase art, IContentTypeComposition contentType, ICollection<ArtifactDependency> dependencies)
        {
            // map basic infos
            art.Name = contentType.Name;
            art.Icon = contentType.Icon;
            art.Thumbnail = contentType.Thumbnail;
            art.Alias = contentType.Alias;
            // An empty description becomes null so both forms give the same artifact and checksum.
            art.Description = contentType.Description == string.Empty ? null : contentType.Description;
            art.IsContainer = contentType.IsContainer;
            art.Permissions.AllowedAtRoot = contentType.AllowedAsRoot;

            art.Permissions.AllowVaryingByCulture = contentType.VariesByCulture();
            art.Permissions.AllowVaryingBySegment = contentType.VariesBySegment();
            art.Permissions.IsElementType = contentType.IsElement;
            // we don't want these to be part of a checksum and would have to be mandatory
            var creatorId = contentType.CreatorId;
            var createDate = contentType.CreateDate;
            var updateDate = contentType.UpdateDate;

            // map allowed types, compositions and properties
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
                    {
                        throw new EnvironmentException("Could not find parent with id " + contentType.ParentId + ".");
                    }
                    art.Parent = container.GetUdi();
                    // Only a container parent is added as a dependency here; a content type parent
                    // is not.
                    dependencies.Add(new ArtifactDependency(art.Parent, true, ArtifactDependencyMode.Match));
                }
            }

            // Allowed children are listed in their sort order, which pass 2 turns back into 0, 1,
            // 2 and so on.
            art.Permissions.AllowedChildContentTypes = contentType.AllowedContentTypes
                .OrderBy(x => x.SortOrder)
                .Select(x =>
                {
                    var childContentType = GetContentType(x.Id.Value);
                    if (childContentType == null)
                    {
                        throw new EnvironmentException("Could not find child content type with alias " + x.Alias + ".");
                    }
                    return childContentType;
                }).Select(x => x.GetUdi()).ToArray();
            // Allowed children are dependencies with the second argument false, unlike
            // compositions, containers and data types, which pass true.
            foreach (var dependency in art.Permissions.AllowedChildContentTypes.Select(x => new ArtifactDependency(x, false, ArtifactDependencyMode.Match)))
                dependencies.Add(dependency);

            // Groups and property types are ordered by key so the artifact, and its checksum, does
            // not depend on the order the entity returns them.
            art.PropertyGroups = contentType.PropertyGroups.Select(x =>
            {
                var propertyGroup = Map(x);
                propertyGroup.PropertyTypes = x.PropertyTypes.OrderBy(y => y.Key).Select(y => Map(y, dependencies)).ToArray();
                return propertyGroup;
            }).OrderBy(x => x.Key).ToArray();

            art.PropertyTypes = contentType.NoGroupPropertyTypes
                .OrderBy(x => x.Key).Select(x => Map(x, dependencies)).ToArray();

            var list = new List<GuidUdi>();
            foreach (var compositionContentType in contentType.ContentTypeComposition.OrderBy(x => x.Key))
            {
                list.Add(compositionContentType.GetUdi());
                dependencies.Add(new ArtifactDependency(compositionContentType.GetUdi(), true, ArtifactDependencyMode.Match));
            }
            art.CompositionContentTypes = list.ToArray();

            // do it *after* everything else has been mapped as it might reset stuff
            SetTypeSpecificPropertyTypesOnArtifact(art, contentType);
        }

        private ContentTypeArtifactBase.PropertyGroup Map(PropertyGroup propertyGroup)
        {
            return new ContentTypeArtifactBase.PropertyGroup
            {
                Key = propertyGroup.Key,
                Name = propertyGroup.Name,
                SortOrder = propertyGroup.SortOrder,
                Alias = UmbracoCmsCompatibility.GetAlias(propertyGroup),
                Type = UmbracoCmsCompatibility.GetPropertyGroupType(propertyGroup)
            };
        }

        private ContentTypeArtifactBase.PropertyType Map(PropertyType propertyType, ICollection<ArtifactDependency> dependencies)
        {
            var result = new ContentTypeArtifactBase.PropertyType
            {
                Key = propertyType.Key,
                Alias = propertyType.Alias,
                Description = propertyType.Description,
                Mandatory = propertyType.Mandatory,
                Name = propertyType.Name,
                SortOrder = propertyType.SortOrder,
                Validation = propertyType.ValidationRegExp,
                VariesByCulture = propertyType.VariesByCulture(),
                VariesBySegment = propertyType.VariesBySegment(),
                LabelOnTop = UmbracoCmsCompatibility.GetLabelOnTop(propertyType),
                MandatoryMessage = UmbracoCmsCompatibility.GetMandatoryMessage(propertyType),
                ValidationMessage = UmbracoCmsCompatibility.GetValidationRegExpMessage(propertyType)
            };

            var dataType = _dataTypeService.GetDataType(propertyType.DataTypeId);
            // A property type whose data type cannot be found gets no data type and no dependency.
            if (dataType != null)
            {
                result.DataType = dataType.GetUdi();
                dependencies.Add(new ArtifactDependency(result.DataType, true, ArtifactDependencyMode.Match));
            }

            return result;
        }

        /// <summary>
        /// Compares two artifacts.
        /// </summary>
        /// <param name="art1">The first artifact.</param>
        /// <param name="art2">The second artifact.</param>
        /// <param name="differences">An optional list of differences to populate.</param>
        /// <returns>A value indicating whether the artifacts are equal.</returns>
        /// <remarks>
        /// <para>When either art1 or art2 is null, the artifacts are considered different.</para>
        /// <para>The list of <paramref name="differences"/> can be null, but an implementation may provide
        /// more details and populate it, when it is not null.</para>
        /// </remarks>
        public override bool Compare(TArtifact art1, TArtifact art2, ICollection<Difference> differences = null)
        {
            if (art1 == null || art2 == null)
            {
                if (differences != null)
                    differences.Add(new Difference("Content type does not exist in " + (art1 == null ? "source" : "target") + " environment."));
                return false;
            }

            // checking ALL fields below would not be enough to ensure that checksums match
            // so if we cannot be sure they don't match, we MUST acknowledge that they do match
            if (differences == null)
                return art1.Checksum == art2.Checksum;
            // Equal checksums mean equal artifacts, and the field checks are skipped.
            if (art1.Checksum == art2.Checksum)
                return true;

            // though we could short-circuit once we detect a difference, the environment should decide
            // based on all differences, so we still need to check everything.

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
            if (art1.Permissions.AllowedAtRoot != art2.Permissions.AllowedAtRoot)
                differences.Add(new Difference("Allowed at root is different."));
            if (art1.IsContainer != art2.IsContainer)
                differences.Add(new Difference("IsContainer is different."));
            if (art1.Parent != art2.Parent)
                differences.Add(new Difference("Parent is different."));
            if (art1.Permissions.AllowVaryingByCulture != art2.Permissions.AllowVaryingByCulture)
                differences.Add(new Difference("Allow varying by culture is different"));
            if (art1.Permissions.AllowVaryingBySegment != art2.Permissions.AllowVaryingBySegment)
                differences.Add(new Difference("Allow varying by segment is different"));
            if (art1.Permissions.IsElementType != art2.Permissions.IsElementType)
                differences.Add(new Difference("Is Element type is different"));

            // Order is ignored here: equal counts and every entry of art1 found in art2 count as
            // the same.
            if (art1.Permissions.AllowedChildContentTypes.Count() != art2.Permissions.AllowedChildContentTypes.Count()
                || art1.Permissions.AllowedChildContentTypes.Any(x => art2.Permissions.AllowedChildContentTypes.Contains(x) == false))
                differences.Add(new Difference("Allowed child content types are different."));

            if (art1.CompositionContentTypes.Count() != art2.CompositionContentTypes.Count()
                || art1.CompositionContentTypes.Any(x => art2.CompositionContentTypes.Contains(x) == false))
                differences.Add(new Difference("Selected composition content types are different."));

            // A count or key mismatch gives one summary entry; detailed per-property checks run
            // only when the key sets match.
            if (art1.PropertyTypes.Count() != art2.PropertyTypes.Count() || art1.PropertyTypes.Any(x => art2.PropertyTypes.All(y => y.Key != x.Key)))
            {
                differences.Add(new Difference("One or more property types are different."));
            }
            else
            {
                Compare(art1.PropertyTypes, art2.PropertyTypes, differences);
            }

            if (art1.PropertyGroups.Count() != art2.PropertyGroups.Count() || art1.PropertyGroups.Any(x => art2.PropertyGroups.All(y => y.Key != x.Key)))
            {
                differences.Add(new Difference("One or more tabs are missing."));
            }
            else
            {
                foreach (var g in art1.PropertyGroups)
                {
                    // First cannot throw here because the check above proved every key exists in
                    // art2.
                    var g2 = art2.PropertyGroups.First(x => x.Key == g.Key);
                    // When the group itself differs, its property types are not compared.
                    if (g.Name != g2.Name || g.SortOrder != g2.SortOrder || g.Type != g2.Type || g.Alias != g2.Alias)
                        differences.Add(new Difference($"Tab '{g.Name}' ({g.Key}) is different."));
                    else
                        Compare(g.PropertyTypes, g2.PropertyTypes, differences, g.Key.ToString());
                }
            }

            // ok, we need to return false.
            // do we have any differences? if not just add a message that there is a difference (but no details)
            if (differences.Any() == false)
            {
                differences.Add(new Difference("No differences found, but checksums differ."));

                // In some rare cases the artifact ChecksumJson can be null, so only output it when both are present
                if (string.IsNullOrWhiteSpace(art1.ChecksumJson) == false &&
                    string.IsNullOrWhiteSpace(art2.ChecksumJson) == false)
                {
                    differences.Add(new Difference("Source checksum json: " + art1.ChecksumJson));
                    differences.Add(new Difference("Target checksum json: " + art2.ChecksumJson));
                }
            }
            return false;
        }

        /// <summary>
        /// Lists per-key differences both ways: properties missing on the target, changed, and
        /// missing on the source. The group key g, when given, is put in each message.
        /// </summary>
        private static void Compare(IEnumerable<ContentTypeArtifactBase.PropertyType> pp1, IEnumerable<ContentTypeArtifactBase.PropertyType> pp2, ICollection<Difference> differences, string g = null)
        {
            foreach (var p1 in pp1)
            {
                var p2 = pp2.FirstOrDefault(x => x.Key == p1.Key);
                if (p2 == null)
                {
                    differences.Add(new Difference("Property type '" + p1.Alias + "' does not exist on target (" + GetKeys(g, p1.Key) + ")."));
                }
                else
                {
                    if (p1.Alias != p2.Alias
                        || p1.DataType != p2.DataType
                        || p1.Description != p2.Description
                        || p1.Mandatory != p2.Mandatory
                        || p1.MandatoryMessage != p2.MandatoryMessage
                        || p1.Name != p2.Name
                        || p1.SortOrder != p2.SortOrder
                        || p1.Validation != p2.Validation
                        || p1.ValidationMessage != p2.ValidationMessage
                        || p1.VariesByCulture != p2.VariesByCulture
                        || p1.VariesBySegment != p2.VariesBySegment
                        || p1.LabelOnTop != p2.LabelOnTop
                        )
                    {
                        differences.Add(new Difference("Property type '" + p1.Alias + "' is different (" + GetKeys(g, p1.Key) + ")."));
                    }
                }
            }

            foreach (var p2 in pp2)
            {
                var p1 = pp1.FirstOrDefault(x => x.Key == p2.Key);
                if (p1 == null)
                {
                    differences.Add(new Difference("Property type '" + p2.Alias + "' does not exist on source (" + GetKeys(g, p2.Key) + ")."));
                }
            }
        }

        /// <summary>
        /// For example, group "g" and a key give "group g, ppty &lt;key&gt;"; without a group only
        /// "ppty &lt;key&gt;".
        /// </summary>
        private static string GetKeys(string g, Guid key)
        {
            var s = "";

            if (g != null)
                s += "group " + g + ", ";
            s += "ppty " + key;
            return s;
        }

        /// <summary>
        /// Gets a unique identifier for an artifact.
        /// </summary>
        /// <param name="artifact">The artifact.</param>
        /// <returns>A unique identifier for the artifact.</returns>
        /// <remarks>The unique identifier has to identify entities that have been deployed in the source
        /// environment - with regard to which other entities have not been deployed yet in the target
        /// environment.</remarks>
        public string GetUniqueIdentifier(IArtifact artifact)
        {
            // Only content type artifacts are accepted; any other artifact throws.
            if (!(artifact is ContentTypeArtifactBase contentTypeArtifact)) throw new InvalidEntityTypeException("Unexpected entity type \"" + artifact.GetType().FullName + "\".");
            return contentTypeArtifact.Alias;
        }

        public class DeployState : ArtifactDeployState<TArtifact, TContentType>
        {
            /// <summary>
            /// Set in pass 0 when the entity was made for this deploy; it decides whether pass 1
            /// runs.
            /// </summary>
            public bool Created { get; set; }

            /// <summary>
            /// Gets a value indicating whether the deploy state will process the content type variation setting.
            /// </summary>
            public bool ProcessVariations { get; protected set; } = true;

            /// <summary>
            /// Sets the deploy state to not process the content type variation setting.
            /// </summary>
            public void DoNotProcessVariations()
            {
                ProcessVariations = false;
            }
        }
    }
}
