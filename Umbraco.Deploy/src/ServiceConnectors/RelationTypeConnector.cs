using System;
using System.Collections.Generic;
using System.Linq;
using Semver;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.ServiceConnectors
{
    /// <summary>
    /// Provides a service connector for <see cref="IRelationType"/> entities.
    /// </summary>
    [UdiDefinition("relation-type", UdiType.GuidUdi)]
    public class RelationTypeConnector : ServiceConnectorBase<RelationTypeArtifact, GuidUdi, ArtifactDeployState<RelationTypeArtifact, IRelationType>>
    {
        private readonly IRelationService _relationService;

        private const string OpenUdiName = "ALL RELATION TYPES";
        private static readonly string[] ValidOpenSelectors = { "this-and-descendants", "descendants" };

        public RelationTypeConnector(IRelationService relationService)
        {
            _relationService = relationService;
        }

        #region Planning

        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);

            // if root, explode to all relation types
            if (range.Udi.IsRoot)
            {
                EnsureSelector(range.Selector, ValidOpenSelectors);
                udis.AddRange(_relationService.GetAllRelationTypes().Select(x => x.GetUdi()));
                return;
            }

            // else look it up
            var id = (GuidUdi)range.Udi;
            var relationType = _relationService.GetRelationTypeById(id.Guid);
            if (relationType == null) return;

            udis.Add(relationType.GetUdi());
        }

        #endregion

        #region Packaging

        public override RelationTypeArtifact GetArtifact(object o)
        {
            // Requires the concrete RelationType class, not just the interface, so other
            // IRelationType implementations are rejected.
            var relationType = o as RelationType;
            if (relationType == null) throw new InvalidEntityTypeException($"Unexpected entity type \"{o.GetType().FullName}\".");

            return GetArtifact(relationType.GetUdi(), relationType);
        }

        public override RelationTypeArtifact GetArtifact(GuidUdi udi)
        {
            EnsureType(udi);
            var relationType = _relationService.GetRelationTypeById(udi.Guid);

            return relationType == null ? null : GetArtifact(udi, relationType);
        }

        private static RelationTypeArtifact GetArtifact(GuidUdi udi, IRelationType relationType)
        {
            return new RelationTypeArtifact(udi, null)
            {
                Name = relationType.Name,
                Alias = relationType.Alias,
                IsBidirectional = relationType.IsBidirectional,
                ParentObjectType = relationType.ParentObjectType,
                ChildObjectType = relationType.ChildObjectType
            };
        }

        #endregion

        #region Syncing

        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);
            if (udi.IsRoot)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            // Single relation types only accept "this"; they have no descendants.
            EnsureSelector(selector, new[] { "this" });
            var relationType = _relationService.GetRelationTypeById(udi.Guid);
            if (relationType == null) throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));

            return GetRange(relationType, selector);
        }

        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            // "init" is another name for -1, the open id covering all relation types.
            if (sid == "init")
                sid = "-1";

            // Here sid is an integer database id, not a GUID, so non-numeric input is rejected.
            if (!int.TryParse(sid, out var id))
                throw new ArgumentException("Invalid identifier.", nameof(sid));

            if (id == -1)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(Udi.Create("relation-type"), OpenUdiName, selector);
            }

            EnsureSelector(selector, new[] { "this" });

            var relationType = _relationService.GetRelationTypeById(id);
            if (relationType == null) throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));

            return GetRange(relationType, selector);
        }

        private static NamedUdiRange GetRange(IRelationType e, string selector)
        {
            return new NamedUdiRange(e.GetUdi(), e.Name, selector);
        }

        public override bool Compare(RelationTypeArtifact art1, RelationTypeArtifact art2, ICollection<Difference> differences = null)
        {
            // source cannot be null
            // target can be null - in which case != compare
            if (art1 == null || art2 == null)
            {
                differences?.Add(new Difference($"Relation type does not exist in {(art1 == null ? "source" : "target")} environment."));
                return false;
            }


            // Equality rests on checksums alone; field-level differences are not listed, only the
            // checksum JSON when both sides have it.
            var eq = art1.Checksum == art2.Checksum;
            // Without a differences list there is nothing to report, so the bare result is
            // returned.
            if (eq || differences == null) return eq;

            differences.Add(new Difference("No differences found, but checksums differ."));
            if (string.IsNullOrWhiteSpace(art1.ChecksumJson) || string.IsNullOrWhiteSpace(art2.ChecksumJson)) return false;

            differences.Add(new Difference($"Source checksum json: {art1.ChecksumJson}"));
            differences.Add(new Difference($"Target checksum json: {art2.ChecksumJson}"));
            return false;
        }

        #endregion

        #region Processing

        public override ArtifactDeployState<RelationTypeArtifact, IRelationType> ProcessInit(RelationTypeArtifact art, IDeployContext context)
        {
            // The rename list is shared through the deploy context by every relation type in one
            // deployment, so it is created by the first one processed.
            var renames = context.Item<List<Guid>>("RelationType.Renames");
            if (renames == null)
                context.Items["RelationType.Renames"] = renames = new List<Guid>();

            EnsureType(art.Udi);

            // try to find a relation type with the same guid
            var relationType = _relationService.GetRelationTypeById(art.Udi.Guid);

            // if its alias changes, record it as being renamed
            if (relationType != null && relationType.Alias != art.Alias)
                renames.Add(relationType.Key);

            // if we don't have one yet...
            if (relationType == null)
            {
                // check if there is an existing relation type with the same alias but different GUID
                var aliasRelationType = _relationService.GetRelationTypeByAlias(art.Alias);
                if (aliasRelationType != null && aliasRelationType.GetUdi() != art.Udi)
                {
                    // There is already a relation type with the same alias but a different GUID. Alias cannot be changed since
                    // this is setup in code which would result in a runtime error if we changed the alias. So we need to check
                    // to see if the GUID matches first and if not, we cannot continue.
                    throw new Exceptions.ArtifactCollisionException(art, art.Alias, "{RelationType " + aliasRelationType.GetUdi() + "}");
                }
            }

            // No pass is given here, unlike the language connector.
            return ArtifactDeployState.Create(art, relationType, this);
        }

        public override void Process(ArtifactDeployState<RelationTypeArtifact, IRelationType> state, IDeployContext context, int pass)
        {
            switch (pass)
            {
                // create or update
                case 0:
                    // Pass 0 may save under a temporary alias; pass 1 then sets the real alias
                    // once every clashing type has moved off it.
                    Pass0(state, context);
                    state.NextPass = 1;
                    break;

                // rename conflicting alias
                case 1:
                    Pass1(state);
                    state.NextPass = -1;
                    break;

                // default
                default:
                    state.NextPass = -1;
                    break;
            }
        }

        private void Pass0(ArtifactDeployState<RelationTypeArtifact, IRelationType> state, IDeployContext context)
        {
            var art = state.Artifact;

            var alias = art.Alias;

            // if the alias already exists, it's because we are
            // processing a new one that's going to replace it -
            // change alias, first!
            // ensure that the relation type has an alias that is unique
            // if the current alias is in conflict with a pending alias
            // change it to something unique - will be fixed on second pass

            if (state.Entity == null || state.Entity.Alias != alias)
            {
                var renames = context.Item<List<Guid>>("RelationType.Renames");
                var aliasRelationType = _relationService.GetRelationTypeByAlias(alias);
                // An alias holder may only be displaced if it is being renamed itself in this
                // deployment; otherwise the duplicate is an error.
                if (aliasRelationType != null)
                {
                    if (!renames.Contains(aliasRelationType.Key))
                        throw new InvalidOperationException("Cannot create relation type with duplicate alias: " + alias);

                    // Temporary unique alias, e.g. sequence 26 gives "myAlias__001A"; pass 1
                    // restores the artifact alias.
                    alias = alias + "__" + context.NextSeq().ToString("X4");
                }
            }

            // create or update values on the relation type entity
            // accepts both adding/saving new relation types and retrieved ones
            // when adding/saving new relation types also (try to) force the guid
            if (state.Entity == null)
            {
                // The constructor takes the child object type before the parent. The key is set
                // from the artifact GUID so that later deployments match by GUID.
                state.Entity = new RelationType(art.ChildObjectType, art.ParentObjectType, alias, art.Name)
                {
                    Key = art.Udi.Guid,
                    IsBidirectional = art.IsBidirectional
                };
            }
            else
            {
                state.Entity.Name = art.Name;
                state.Entity.Alias = alias;
                state.Entity.IsBidirectional = art.IsBidirectional;

                // Object types are fixed once created, so a changed parent or child type stops the
                // deployment rather than being applied.
                if (state.Entity.ChildObjectType != art.ChildObjectType
                    || state.Entity.ParentObjectType != art.ParentObjectType)
                    throw new InvalidOperationException("Cannot change ChildObjectType nor ParentObjectType of a relation type.");
            }

            _relationService.Save(state.Entity);
        }

        /// <summary>
        /// Runs after every pass 0 of the deployment, when the clashing types have given up their
        /// aliases.
        /// </summary>
        private void Pass1(ArtifactDeployState<RelationTypeArtifact, IRelationType> state)
        {
            // if the alias has not been changed, nothing to do
            if (state.Entity.Alias == state.Artifact.Alias)
                return;

            state.Entity.Alias = state.Artifact.Alias;
            _relationService.Save(state.Entity);
        }

        #endregion
    }
}
