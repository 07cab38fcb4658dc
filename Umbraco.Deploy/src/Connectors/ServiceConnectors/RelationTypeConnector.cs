/*
 * Converts relation types into deploy artifacts, expands and names UDI ranges over them, compares
 * artifacts by checksum and writes incoming artifacts back through the relation service.
 * ProcessInit stores a list in the deploy context holding the keys of existing relation types
 * whose alias will change, and it rejects a new artifact whose alias already belongs to another
 * type. Process then runs two passes. Pass 0 creates or updates and saves each entity, using a
 * temporary suffixed alias when the wanted alias is still held by a type in that list. Pass 1 then
 * sets the real alias. Pass0 reads the list that ProcessInit creates, so ProcessInit must run
 * first on the same context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts.ContentType;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Connectors.ServiceConnectors
{
    /// <summary>
    /// The base class reads this attribute by reflection to fill ValidEntityTypes, so EnsureType
    /// accepts only udis whose entity type is "relation-type".
    /// </summary>
    [UdiDefinition("relation-type", UdiType.GuidUdi)]
    public class RelationTypeConnector : ServiceConnectorBase<RelationTypeArtifact, GuidUdi, ArtifactDeployState<RelationTypeArtifact, IRelationType>>
    {
        private readonly IRelationService _relationService;

        /// <summary>
        /// Display name given to the root range by both public GetRange overloads.
        /// </summary>
        private const string OpenUdiName = "ALL RELATION TYPES";

        public RelationTypeConnector(IRelationService relationService)
        {
            _relationService = relationService;
        }

        // explode a range
        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);

            // A non-root udi expands to its own relation type, or to nothing when no type has that
            // Guid; the root udi expands to every relation type.
            if (range.Udi.IsRoot == false)
            {
                var relationType = _relationService.GetRelationTypeById(((GuidUdi)range.Udi).Guid);
                if (relationType == null)
                    return;

                udis.Add(relationType.GetUdi());
            }
            else
            {
                // Only the root branch checks the selector; a non-root range is expanded whatever
                // its selector is.
                EnsureSelector(range.Selector, ValidOpenSelectors);

                udis.AddRange(_relationService.GetAllRelationTypes().Select(x => x.GetUdi()));
            }
        }

        public override RelationTypeArtifact GetArtifact(object o)
        {
            // The match is on the concrete RelationType class, so any other object, including
            // another IRelationType implementation, is rejected.
            if (!(o is RelationType relationType))
                throw new InvalidEntityTypeException($"Unexpected entity type \"{o.GetType().FullName}\"." );

            return GetArtifact(relationType.GetUdi(), relationType);
        }

        public override RelationTypeArtifact GetArtifact(GuidUdi udi)
        {
            EnsureType(udi);

            var relationType = _relationService.GetRelationTypeById(udi.Guid);

            return relationType == null
                ? null
                : GetArtifact(udi, relationType);
        }

        /// <summary>
        /// Parent and child object types are read through the compatibility helper, and Pass0 later
        /// compares against these same values.
        /// </summary>
        private static RelationTypeArtifact GetArtifact(GuidUdi udi, IRelationType relationType)
        {
            return new RelationTypeArtifact(udi, null)
            {
                Name = relationType.Name,
                Alias = relationType.Alias,
                IsBidirectional = relationType.IsBidirectional,
                ParentObjectType = UmbracoCmsCompatibility.GetParentObjectType(relationType),
                ChildObjectType = UmbracoCmsCompatibility.GetChildObjectType(relationType)
            };
        }

        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);

            // get the UDI
            // non-root selector must provide an actual entity
            // root selector 'all-x' must provide the 'context'
            if (udi.IsRoot == false)
            {
                // A specific relation type accepts only the "this" selector and must exist,
                // otherwise an ArgumentException names the udi.
                EnsureSelector(selector, "this");

                var relationType = _relationService.GetRelationTypeById(udi.Guid);
                if (relationType == null)
                    throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));

                return GetRange(relationType, selector);
            }

            // The root udi accepts only the open selectors, and its range is built without any
            // lookup.
            EnsureSelector(selector, ValidOpenSelectors);

            return new NamedUdiRange(udi, OpenUdiName, selector);
        }

        public override bool Compare(RelationTypeArtifact art1, RelationTypeArtifact art2, ICollection<Difference> differences = null)
        {
            // A missing artifact on either side is never equal; for example, a null art1 adds
            // "does not exist in source environment".
            if (art1 == null || art2 == null)
            {
                differences?.Add(new Difference("Relation type does not exist in " + (art1 == null ? "source" : "target") + " environment."));
                return false;
            }

            var checksumEqual = art1.Checksum == art2.Checksum;
            // Without a differences collection the method only returns the checksum result; with
            // one, a mismatch also adds explanatory entries.
            if (checksumEqual || differences == null)
                return checksumEqual;

            differences.Add(new Difference("No differences found, but checksums differ."));

            // The checksum JSON is added only when both sides have it, so the source and target
            // lines always appear together.
            if (!string.IsNullOrWhiteSpace(art1.ChecksumJson) && !string.IsNullOrWhiteSpace(art2.ChecksumJson))
            {
                differences.Add(new Difference("Source checksum json: " + art1.ChecksumJson));
                differences.Add(new Difference("Target checksum json: " + art2.ChecksumJson));
            }

            return false;
        }

        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            // works with ints and 'init'
            if (sid == "init") sid = "-1";
            // "init" is rewritten to "-1" before parsing, so it follows the same path as that
            // numeric id; any non-integer sid throws.
            if (!int.TryParse(sid, out var id))
                throw new ArgumentException("Invalid identifier.", nameof(sid));

            // The system root id yields the open range over all relation types, with the same
            // selector rules as the root udi.
            if (id == Constants.System.Root)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(Udi.Create("relation-type"), OpenUdiName, selector);
            }

            EnsureSelector(selector, "this");

            // Non-root ids are looked up by integer id here, not by Guid as in the udi overload.
            var relationType = _relationService.GetRelationTypeById(id);
            if (relationType == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));
            return GetRange(relationType, selector);
        }

        private static NamedUdiRange GetRange(IRelationType e, string selector)
        {
            return new NamedUdiRange(
                e.GetUdi(),
                e.Name,
                selector);
        }

        public override ArtifactDeployState<RelationTypeArtifact, IRelationType> ProcessInit(RelationTypeArtifact art, IDeployContext context)
        {
            // get the renames (uniqueness), create if missing
            var renames = context.Item<List<Guid>>(RelationTypeRenames);
            // The first ProcessInit in a context creates the list, and later artifacts in the same
            // deployment share it.
            if (renames == null)
                context.Items[RelationTypeRenames] = renames = new List<Guid>();

            EnsureType(art.Udi);
            var rt = _relationService.GetRelationTypeById(art.Udi.Guid);

            // alter it if it's been renamed since we last saw it
            if (rt != null && rt.Alias != art.Alias)
                renames.Add(rt.Key);

            if (rt == null)
            {
                // For a type that does not exist yet, an alias owned by a different udi is a
                // collision that is reported before any pass runs.
                var other = _relationService.GetRelationTypeByAlias(art.Alias);
                if (other != null && other.GetUdi() != art.Udi)
                    throw new ArtifactCollisionException(art, art.Alias, "{RelationType " + other.GetUdi() + "}");
            }

            // The state starts at pass 0, which Process dispatches to Pass0.
            return ArtifactDeployState.Create(art, rt, this, 0);
        }

        private const string RelationTypeRenames = "RelationType.Renames";

        public override void Process(ArtifactDeployState<RelationTypeArtifact, IRelationType> state, IDeployContext context, int pass)
        {
            // Pass 0 moves the state to pass 1 and pass 1 ends it with -1, so each entity is saved
            // at most twice.
            switch (pass)
            {
                case 0:
                    Pass0(state, context);
                    state.NextPass = 1;
                    break;
                case 1:
                    Pass1(state); // do it last
                    state.NextPass = -1; // done
                    break;
                default:
                    state.NextPass = -1; // safety, should not happen
                    break;
            }
        }

        private void Pass0(ArtifactDeployState<RelationTypeArtifact, IRelationType> state, IDeployContext context)
        {
            var art = state.Artifact;
            var alias = art.Alias;

            // handle unique alias constraint
            if (state.Entity == null || state.Entity.Alias != alias)
            {
                var renames = context.Item<List<Guid>>(RelationTypeRenames);
                var other = _relationService.GetRelationTypeByAlias(alias);

                // If the holder is being renamed, the alias gets a four-digit hex suffix from the
                // context sequence, for example sequence 26 turns "x" into "x__001A". If the
                // holder is not being renamed, the duplicate throws.
                if (other != null)
                {
                    if (renames.Contains(other.Key) == false)
                        throw new InvalidOperationException("Cannot create relation type with duplicate alias: " + alias);

                    // use a crappy unique alias - should never happen really
                    alias = alias + "__" + context.NextSeq().ToString("X4");
                }
            }

            if (state.Entity == null)
            {
                var relationType = UmbracoCmsCompatibility.CreateRelationType(art.Name, alias, art.IsBidirectional, art.ParentObjectType, art.ChildObjectType);
                // The key comes from the artifact udi, so later lookups by that Guid find the
                // created type.
                relationType.Key = art.Udi.Guid;
                relationType.IsBidirectional = art.IsBidirectional;
                state.Entity = relationType;
            }
            else
            {
                state.Entity.Name = art.Name;
                state.Entity.Alias = alias;
                state.Entity.IsBidirectional = art.IsBidirectional;

                // The object types of an existing type are fixed; a mismatch throws before Save,
                // after name, alias and direction are already set on the entity.
                if (UmbracoCmsCompatibility.GetChildObjectType(state.Entity) != art.ChildObjectType
                    || UmbracoCmsCompatibility.GetParentObjectType(state.Entity) != art.ParentObjectType)
                    throw new InvalidOperationException("Cannot change ChildObjectType nor ParentObjectType of a relation type.");
            }

            // The entity may be saved with the temporary alias here; Pass1 corrects it.
            _relationService.Save(state.Entity);
        }

        private void Pass1(ArtifactDeployState<RelationTypeArtifact, IRelationType> state)
        {
            // When Pass0 could use the real alias, nothing more is saved. Otherwise the holder of
            // the alias has by now been saved under its own new alias, so the alias is free.
            if (state.Entity.Alias == state.Artifact.Alias)
                return;

            state.Entity.Alias = state.Artifact.Alias;
            _relationService.Save(state.Entity);
        }

        /// <summary>
        /// "this" is not in this list, so root ranges cannot use it and non-root ranges can use
        /// only it.
        /// </summary>
        private static readonly string[] ValidOpenSelectors = { "this-and-descendants", "descendants" };

    }
}
