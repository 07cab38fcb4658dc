/*
 * Maps member groups to artifacts that carry only a name, and deploys them back through the member
 * group service. ProcessInit looks the group up by the artifact's key and, when none exists,
 * rejects a group with the same name but a different udi. Process then runs a single pass that
 * creates or renames the group and saves it. Explode and GetRange accept either the root udi for
 * all groups or a single group, and Compare reports differences by checksum.
 */
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Exceptions;
using UmbConstants = Umbraco.Core.Constants;

namespace Umbraco.Deploy.Connectors.ServiceConnectors
{
    // provides the deploy/umbraco connector for member groups

    [UdiDefinition(UmbConstants.UdiEntityType.MemberGroup, UdiType.GuidUdi)]
    public class MemberGroupConnector : ServiceConnectorBase2<MemberGroupArtifact, GuidUdi, ArtifactDeployState<MemberGroupArtifact, IMemberGroup>>
    {
        private readonly IMemberGroupService _memberGroupService;
        /// <summary>
        /// Selectors accepted only for the root udi, which stands for every member group.
        /// </summary>
        private static readonly string[] ValidOpenSelectors = new[] { "this-and-descendants", "descendants" };
        private const string OpenUdiName = "ALL MEMBERGROUP ITEMS";

        public MemberGroupConnector(IMemberGroupService memberGroupService)
        {
            _memberGroupService = memberGroupService;
        }

        // get the artifact (if it exists)
        public override MemberGroupArtifact GetArtifact(GuidUdi udi, IContextCache contextCache)
        {
            EnsureType(udi);
            var memberGroup = contextCache.GetMemberGroupByKey(_memberGroupService, udi.Guid);
            // A missing group gives null, not an exception.
            return memberGroup == null ? null : Map(udi, memberGroup);
        }

        // get the artifact (if it exists)
        public override MemberGroupArtifact GetArtifact(object o, IContextCache contextCache)
        {
            if (!(o is IMemberGroup memberGroup))
                throw new InvalidEntityTypeException($"Unexpected entity type \"{o.GetType().FullName}\".");
            return GetArtifact(memberGroup.GetUdi(), memberGroup);
        }

        private MemberGroupArtifact GetArtifact(GuidUdi udi, IMemberGroup memberGroup)
        {
            return memberGroup == null ? null : Map(udi, memberGroup);
        }

        // process an artifact (deploy)
        public override ArtifactDeployState<MemberGroupArtifact, IMemberGroup> ProcessInit(MemberGroupArtifact art, IDeployContext context)
        {
            EnsureType(art.Udi);

            var contextCache = new DeployContextCache(context);
            // Groups are matched by key first. The name check runs only when no group has that
            // key: a group with the same name but another udi is treated as a collision and aborts
            // the deploy.
            var memberGroup = contextCache.GetMemberGroupByKey(_memberGroupService, art.Key);

            if (memberGroup == null)
            {
                var oldMemberGroup = contextCache.GetMemberGroupByName(_memberGroupService, art.Name);
                if (oldMemberGroup != null && oldMemberGroup.GetUdi() != art.Udi) // memberGroup exists but has wrong guid
                    throw new ArtifactCollisionException(art, art.Name, "{MemberGroup " + oldMemberGroup.GetUdi()?.ToString() + "}");
            }

            // The state starts at pass 0.
            return ArtifactDeployState.Create(art, memberGroup, this, 0);
        }

        public override void Process(ArtifactDeployState<MemberGroupArtifact, IMemberGroup> state, IDeployContext context, int pass)
        {
            // All the work happens in pass 0. NextPass -1 marks the artifact as done, and any
            // other pass number only ends processing.
            if (pass == 0)
            {
                Pass0(state);
                state.NextPass = -1;
            }
            else
            {
                state.NextPass = -1;
            }
        }
        
        private void Pass0(ArtifactDeployState<MemberGroupArtifact, IMemberGroup> state)
        {
            // A new group takes the artifact's key so it keeps the same udi as in the source; an
            // existing group is only renamed.
            if (state.Entity == null)
                state.Entity = new MemberGroup { Key = state.Artifact.Key };
            state.Entity.Name = state.Artifact.Name;
            _memberGroupService.Save(state.Entity, true);
        }

        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);
            if (range.Udi.IsRoot)
            {
                EnsureSelector(range.Selector, ValidOpenSelectors);
                udis.AddRange(_memberGroupService.GetAll().Select(x => x.GetUdi()));
            }
            else
            {
                // GetByKey scans all groups, and a missing group adds nothing.
                var memberGroup = GetByKey(((GuidUdi)range.Udi).Guid);
                if (memberGroup == null) return;
                // memberGroups cannot have children => no more to add to the list
                udis.Add(memberGroup.GetUdi());
            }
        }

        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            // The id must parse as an integer. The root id yields the open range named by
            // OpenUdiName; any other id must match an existing group, or ArgumentException is
            // thrown.
            if (!int.TryParse(sid, out var id))
                throw new System.ArgumentException("Identifier not in expected integer format.", nameof(sid));

            if (id == UmbConstants.System.Root)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(Udi.Create(UmbConstants.UdiEntityType.MemberGroup), OpenUdiName, selector);
            }

            var memberGroup = _memberGroupService.GetById(id);
            if (memberGroup == null)
                throw new System.ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));

            return GetRange(memberGroup, selector);
        }

        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);

            if (udi.IsRoot)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            var memberGroup = GetByKey(udi.Guid);
            if (memberGroup == null)
                throw new System.ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));

            return GetRange(memberGroup, selector);
        }

        private static NamedUdiRange GetRange(IMemberGroup e, string selector)
        {
            return new NamedUdiRange(e.GetUdi(), e.Name, selector);
        }

        public override bool Compare(MemberGroupArtifact art1, MemberGroupArtifact art2, ICollection<Difference> differences = null)
        {

            // A missing side always counts as unequal. The message names the source environment
            // when art1 is null and the target otherwise.
            if (art1 == null || art2 == null)
            {
                if (differences != null)
                    differences.Add(new Difference("Member group does not exist in " + (art1 == null ? "source" : "target") + " environment.", null, null));
                return false;
            }

            // Equal checksums mean equal artifacts. When they differ and a differences collection
            // was supplied, the base comparison fills it and the result is still false.
            var eq = art1.Checksum == art2.Checksum;

            // if eq or !differences, fast
            if (eq || differences == null) return eq;

            // differences, base
            base.Compare(art1, art2, differences);

            return false;
        }

        #region Utilities

        private IMemberGroup GetByKey(System.Guid key)
        {
            // Loads every group and filters in memory. SingleOrDefault returns null when none
            // matches and throws if more than one group has the key.
            return _memberGroupService.GetAll().SingleOrDefault(x => x.Key == key);
        }
        #endregion

        private MemberGroupArtifact Map(GuidUdi udi, IMemberGroup memberGroup)
        {
            // Only the name is copied, besides the udi passed to the constructor.
            return new MemberGroupArtifact(udi)
            {
                Name = memberGroup.Name
            };
        }
    }
}
