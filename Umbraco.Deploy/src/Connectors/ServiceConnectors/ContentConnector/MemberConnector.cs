/*
 * Deploys members between environments. Explode and GetRange turn a selection (all members, one
 * member by key, or every member of a member type given by alias) into UDIs and named ranges.
 * GetArtifact snapshots a member's fields, password hash value, role names and properties into a
 * MemberArtifact, recording member group and property dependencies. On import, ProcessInit
 * schedules the artifact for pass 3, and Process creates or updates the member, maps properties,
 * saves, and then brings role membership in line with the artifact.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Security;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Models.Membership;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts.Content;
using Umbraco.Deploy.Connectors.ValueConnectors.Services;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Exceptions;
using Constants = Umbraco.Core.Constants;

namespace Umbraco.Deploy.Connectors.ServiceConnectors.ContentConnector
{
    [UdiDefinition("member", UdiType.GuidUdi)]
    public class MemberConnector : ContentConnectorBase2<MemberArtifact, IMember>
    {
        /// <summary>
        /// Used for lookups, saves and role assignment; member types and member groups come from
        /// the other two services.
        /// </summary>
        private readonly IMemberService _memberService;
        private readonly IMemberTypeService _memberTypeService;
        private readonly IMemberGroupService _memberGroupService;

        public MemberConnector(
            IMemberService memberService,
            IMediaTypeService mediaTypeService,
            IMemberGroupService memberGroupService,
            IContentTypeService contentTypeService,
            IMemberTypeService memberTypeService,
            ValueConnectorCollection valueConnectors,
            IUserService userService,
            ILocalizationService localizationService)
            : base(valueConnectors, userService, contentTypeService, mediaTypeService, localizationService)
        {
            _memberService = memberService;
            _memberTypeService = memberTypeService;
            _memberGroupService = memberGroupService;
        }

        #region Explode

        // root udi = open
        private const string OpenUdiName = "ALL MEMBERS";

        /// <summary>
        /// A root UDI expands to every member; any other UDI expands to at most that one member.
        /// </summary>
        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);

            if (range.Udi.IsRoot)
            {
                foreach (var entity in _memberService.GetAllMembers())
                    udis.Add(entity.GetUdi());
                return;
            }

            // entity exists?
            // if not, nothing to do
            var memberEntity = _memberService.GetByKey(((GuidUdi)range.Udi).Guid);
            // A key with no matching member adds nothing and raises no error.
            if (memberEntity == null) return;
            udis.Add(memberEntity.GetUdi());
        }

        #endregion

        #region Publish

        public override MemberArtifact GetArtifact(GuidUdi udi, IContextCache contextCache)
        {
            EnsureType(udi);

            // Returns null rather than throwing when no member has this key.
            var member = contextCache.GetMemberByKey(_memberService, udi.Guid);

            return member == null ? null : GetArtifact(udi, member, contextCache);
        }

        public override MemberArtifact GetArtifact(object entity, IContextCache contextCache)
        {
            var content = entity as IMember;

            // Only IMember entities are accepted; anything else raises InvalidEntityTypeException.
            if (content == null)
                throw new InvalidEntityTypeException($"Unexpected entity type \"{entity.GetType().FullName}\".");

            return GetArtifact(content.GetUdi(), content, contextCache);
        }

        /// <summary>
        /// Base content mapping fills the shared fields first, then the member-specific fields and
        /// groups; all collected dependencies are attached at the end.
        /// </summary>
        private MemberArtifact GetArtifact(GuidUdi udi, IMember member, IContextCache contextCache)
        {
            var art = new MemberArtifact(udi);
            var dependencies = new ArtifactDependencyCollection();
            MapToArtifact(art, member, dependencies, contextCache);

            art.Comments = member.Comments;
            art.Email = member.Email;
            art.IsApproved = member.IsApproved;
            art.RawPasswordValue = member.RawPasswordValue;
            art.Username = member.Username;
            // Role names come from the ASP.NET Roles provider by username; each is resolved to its
            // member group, which becomes a Match dependency and is stored by key and name.
            art.Groups = Roles.GetRolesForUser(member.Username)
                .Select(x =>
                {
                    var memberGroup = contextCache.GetMemberGroupByName(_memberGroupService, x);
                    var memberGroupUdi = memberGroup.GetUdi();
                    dependencies.Add(new ArtifactDependency(memberGroupUdi, false, ArtifactDependencyMode.Match));
                    return new MemberArtifact.MemberGroup {Key = memberGroup.Key, Name = memberGroup.Name};
                })
                .ToList();

            // Properties are mapped last into the same collection, so group and property
            // dependencies end up together on the artifact.
            art.Properties = MapArtifactProperties(member.Properties, dependencies, false, contextCache);

            art.Dependencies = dependencies;

            return art;
        }

        #endregion

        #region Process

        /// <summary>
        /// The single entry means ProcessInit schedules members for pass 3, and GetNextPass works
        /// from this list.
        /// </summary>
        private static readonly int[] ProcessPasses = {3};

        public override ArtifactDeployState<MemberArtifact, IMember> ProcessInit(MemberArtifact art, IDeployContext context)
        {
            EnsureType(art.Udi);

            return ArtifactDeployState.Create<MemberArtifact, IMember>(art, null, this, ProcessPasses[0]);
        }

        public override void Process(ArtifactDeployState<MemberArtifact, IMember> state, IDeployContext context, int pass)
        {
            var contextCache = new DeployContextCache(context);

            // The next pass is set before any lookup, so it is already set if a later step throws.
            state.NextPass = GetNextPass(ProcessPasses, pass);

            var art = state.Artifact;

            var member = state.Entity = contextCache.GetMemberByKey(_memberService, art.Udi.Guid);
            IMemberType memberType;
            // A missing member is created from the artifact's member type; an existing member
            // keeps its type and must match the artifact.
            if (member == null)
            {
                art.ContentType.EnsureType("member-type");

                memberType = contextCache.GetMemberTypeByKey(_memberTypeService, art.ContentType.Guid);
                if (memberType == null)
                    throw new EnvironmentException("Could not get content type with id " + art.ContentType.Guid + ".");

                // The key is copied from the artifact so the member keeps the same GUID, and thus
                // the same UDI, across environments.
                member = new Member(art.Name, art.Email, art.Username, memberType, art.IsApproved);
                state.Entity = member;
                member.Key = art.Key;
                var creator = contextCache.GetUserByUsername(UserService, art.Creator);
                // If the creator's username cannot be resolved here, the super user id is used
                // instead.
                member.CreatorId = creator?.Id ?? Constants.Security.SuperUserId;
                // The new member is saved once here before its fields and properties are mapped,
                // then saved again below.
                _memberService.Save(member);
            }
            else
            {
                memberType = contextCache.GetMemberTypeById(_memberTypeService, member.ContentTypeId);
                // A member whose type differs from the artifact's is rejected instead of being
                // converted.
                if (memberType.GetUdi() != art.ContentType) throw new NotSupportedException("Content type changes are not supported.");
            }

            member.Comments = art.Comments;
            member.Email = art.Email;
            member.IsApproved = art.IsApproved;
            member.Name = art.Name;
            member.RawPasswordValue = art.RawPasswordValue;
            member.Username = art.Username;

            // set values that can be set without ordering
            // this wants member type (for tabs and properties and stuffs)
            MapContentProperties(member, memberType.CompositionPropertyTypes, art.Properties, true, new List<string>(), contextCache);

            // can save now
            _memberService.Save(member);

            // Roles are changed after the save, by username, so a renamed member is matched under
            // its new username.
            UpdateMemberGroups(art, member);
        }

        /// <summary>
        /// Reconciles roles by set difference; for example, existing {A, B} and artifact {B, C}
        /// dissociates A and assigns C, leaving B alone.
        /// </summary>
        private void UpdateMemberGroups(MemberArtifact art, IMember member)
        {
            var existing = Roles.GetRolesForUser(member.Username);
            var update = art.Groups.Select(x => x.Name).ToArray();

            // Each service call is skipped when its list is empty.
            var remove = existing.Except(update).ToArray();
            if (remove.Length > 0) _memberService.DissociateRoles(new[] { member.Username }, remove);

            var assign = update.Except(existing).ToArray();
            if (assign.Length > 0) _memberService.AssignRoles(new[] { member.Username }, assign);
        }

        #endregion

        #region Ranges

        // root udi = open
        private static readonly string[] ValidOpenSelectors = { "this", "this-and-descendants" };

        /// <summary>
        /// Reads sid as -1 or all-members for the root, then as a GUID member key, then as a member
        /// type alias; empty or unknown values throw ArgumentException.
        /// </summary>
        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            // root
            if (sid == (-1).ToString() || sid == "all-members")
            {
                // The selector must be a valid open selector, yet the returned root range always
                // uses this.
                EnsureSelector(selector, ValidOpenSelectors);

                return new NamedUdiRange(Udi.Create(Constants.UdiEntityType.Member), OpenUdiName, "this");
            }

            if (Guid.TryParse(sid, out var guid))
            {
                var member = _memberService.GetByKey(guid);
                if (member == null) throw new ArgumentException($"Could not find a member with the specified key: {sid}.", nameof(sid));

                return GetRange(member, selector);
            }

            if (string.IsNullOrEmpty(sid)) throw new ArgumentException("Invalid empty identifier", nameof(sid));
            var memberType = _memberTypeService.Get(sid);
            if (memberType == null) throw new ArgumentException("Could not find a member type with the specified alias: " + sid, nameof(sid));
            // A member type range always uses the entities-of-type selector, whatever selector was
            // passed in.
            return GetRange(memberType, "entities-of-type");
        }

        /// <summary>
        /// Unlike the sid overload, the root range here keeps the caller's selector after
        /// validating it.
        /// </summary>
        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);

            // is it the root?
            if (udi.IsRoot)
            {
                EnsureSelector(selector, ValidOpenSelectors);

                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            // check exists
            var member = _memberService.GetByKey(udi.Guid);
            if (member == null) throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));

            return GetRange(member, selector);
        }

        private static NamedUdiRange GetRange(IMember e, string selector)
        {
            return new NamedUdiRange(e.GetUdi(), e.Name, selector);
        }

        private static NamedUdiRange GetRange(IMemberType e, string selector)
        {
            return UmbracoCmsCompatibility.CreateNamedUdiRange(e.GetUdi(), "All members of type '" + e.Name + "'", selector);
        }
        
        #endregion

        #region Content

        /// <summary>
        /// Looks up the member type through the context cache by the member's integer type id.
        /// </summary>
        protected override IContentTypeComposition GetContentType(IMember content, IContextCache contextCache)
        {
            return contextCache.GetMemberTypeById(_memberTypeService, content.ContentTypeId);
        }

        protected override IMember GetContent(int id, IContextCache contextCache)
        {
            return contextCache.GetMemberById(_memberService, id);
        }

        #endregion
    }
}
