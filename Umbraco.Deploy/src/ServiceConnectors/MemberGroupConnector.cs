/*
 * Connects member groups to the deploy pipeline, where each artifact carries only the group's name
 * under its Guid. ProcessInit finds any existing group by Guid, and a single pass 0 creates the
 * group if it is missing, sets its name and saves it. Each lookup by Guid goes through GetByKey,
 * which scans every group. A root range covers all groups, a non-root range covers just the named
 * group whatever its selector, and Compare decides equality by checksum.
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
using Umbraco.Deploy.Extensions;

namespace Umbraco.Deploy.ServiceConnectors
{
    /// <summary>
    /// Registers the "member-group" UDI entity type with Guid identifiers, matching the literal
    /// used for the open range.
    /// </summary>
    [UdiDefinition("member-group", UdiType.GuidUdi)]
    public class MemberGroupConnector : ServiceConnectorBase<MemberGroupArtifact, GuidUdi, ArtifactDeployState<MemberGroupArtifact, IMemberGroup>>
    {
        private readonly IMemberGroupService _memberGroupService;
        private const string OpenUdiName = "ALL MEMBERGROUP ITEMS";

        public MemberGroupConnector(IMemberGroupService memberGroupService)
        {
            if (memberGroupService == null) throw new ArgumentNullException(nameof(memberGroupService));
            _memberGroupService = memberGroupService;
        }

        #region Service connector

        /// <summary>
        /// Returns null when no group has the UDI's Guid.
        /// </summary>
        public override MemberGroupArtifact GetArtifact(GuidUdi udi)
        {
            EnsureType(udi);
            var memberGroup = GetByKey(udi.Guid);
            return memberGroup != null ? Map(udi, memberGroup) : null;
        }

        public override MemberGroupArtifact GetArtifact(object o)
        {
            var memberGroup = o as IMemberGroup;
            if (memberGroup == null)
                throw new InvalidEntityTypeException($"Unexpected entity type \"{o.GetType().FullName}\".");
            return GetArtifact(memberGroup.GetUdi(), memberGroup);
        }

        private MemberGroupArtifact GetArtifact(GuidUdi udi, IMemberGroup memberGroup)
        {
            return memberGroup != null ? Map(udi, memberGroup) : null;
        }

        /// <summary>
        /// The existing group may be null, and Pass0 then creates one. The state starts at pass 0,
        /// the only pass Process handles.
        /// </summary>
        public override ArtifactDeployState<MemberGroupArtifact, IMemberGroup> ProcessInit(MemberGroupArtifact art, IDeployContext context)
        {
            EnsureType(art.Udi);
            var sourceMemberGroup = GetByKey(art.Key);
            return ArtifactDeployState.Create(art, sourceMemberGroup, this, 0);
        }

        public override void Process(ArtifactDeployState<MemberGroupArtifact, IMemberGroup> state, IDeployContext context, int pass)
        {
            switch (pass)
            {
                case 0:
                    Pass0(state);
                    state.NextPass = -1;
                    break;
                default:
                    state.NextPass = -1;
                    break;
            }
        }

        /// <summary>
        /// A new group keeps the artifact's Key so that UDIs match across environments, and the
        /// name is overwritten whether or not the group existed.
        /// </summary>
        private void Pass0(ArtifactDeployState<MemberGroupArtifact, IMemberGroup> state)
        {
            if (state.Entity == null)
            {
                state.Entity = new MemberGroup {Key = state.Artifact.Key};
            }
            state.Entity.Name = state.Artifact.Name;
            _memberGroupService.Save(state.Entity, true);
        }

        // explode an entity UDI range into UDIs
        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);

            // After its selector is validated, the root range adds every group; the two valid
            // selectors give the same result.
            if (range.Udi.IsRoot)
            {
                EnsureSelector(range.Selector, ValidOpenSelectors);
                udis.AddRange(_memberGroupService.GetAll().Select(x => x.GetUdi()));
                return;
            }

            // udi is not root
            var ug = GetByKey(((GuidUdi) range.Udi).Guid);

            // if there is no entity at the specified UDI, then nothing to do
            if (ug == null) return;

            udis.Add(ug.GetUdi());
        }
        
        // get an entity UDI range matching a string entity identifier and an umbraco selector
        // validates the uid, resolves the entity, returns its range
        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            int id;
            // Only "-1" gives the open range. Any other text, including other numbers, is looked
            // up as a group name.
            if (int.TryParse(sid, out id) && id == -1)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(Udi.Create("member-group"), OpenUdiName, selector);
            }

            var ug = _memberGroupService.GetByName(sid);
            if (ug == null) throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));
            return GetRange(ug, selector);
        }

        // get an entity UDI range matching an UDI and an umbraco selector
        // validates the uid, resolves the entity, returns its range
        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);

            if (udi.IsRoot)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            // udi is not root
            var ug = GetByKey(udi.Guid);
            if (ug == null) throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));
            return GetRange(ug, selector);

        }
        #endregion

        /// <summary>
        /// A missing artifact on either side records which environment lacks it and returns false.
        /// Equal checksums return true; with no differences list, unequal checksums return false
        /// without detail.
        /// </summary>
        public override bool Compare(MemberGroupArtifact art1, MemberGroupArtifact art2, ICollection<Difference> differences = null)
        {
            if (art1 == null || art2 == null)
            {
                differences?.Add(new Difference($"Member group does not exist in {(art1 == null ? "source" : "target")} environment.", null, null));
                return false;
            }

            // compare checksums, all good
            var compareChecksums = art1.Checksum == art2.Checksum;
            if (compareChecksums || differences == null)
                return compareChecksums;

            // our checksums do not match, and we are asked for a list of differences
            base.Compare(art1, art2, differences);

            return false;
        }
        /// <summary>
        /// Open-range selectors; "this" is left out because the root names no single group.
        /// </summary>
        private static readonly string[] ValidOpenSelectors = { "this-and-descendants", "descendants" };

        /// <summary>
        /// The range's display name is the group's name.
        /// </summary>
        private static NamedUdiRange GetRange(IMemberGroup e, string selector)
        {
            return new NamedUdiRange(e.GetUdi(), e.Name, selector);
        }

        // maps an Umbraco entity to an artifact
        private MemberGroupArtifact Map(GuidUdi udi, IMemberGroup memberGroup)
        {
            // beware! the artifact MUST have the proper UDI
            var artifact = new MemberGroupArtifact(udi) { Name = memberGroup.Name };
            return artifact;
        }

        /// <summary>
        /// Loads every group and filters by Guid; SingleOrDefault throws if more than one group has
        /// the same Key.
        /// </summary>
        private IMemberGroup GetByKey(Guid key)
        {
            return _memberGroupService.GetAll().SingleOrDefault(x => x.Key == key);
        }
    }
}
