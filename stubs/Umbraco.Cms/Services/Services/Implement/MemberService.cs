// Stand-in for the host CMS: the member service, keeping members in umbracoNode with their data and groups.
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Events;
using Umbraco.Core.Models;
using Umbraco.Core.Persistence;
using Umbraco.Core.Persistence.Dtos;
using Umbraco.Core.Scoping;

namespace Umbraco.Core.Services.Implement
{
    /// <summary>
    /// Implements <see cref="IMemberService"/>: members are rows of umbracoNode (object type Member), their login
    /// data, values and member groups (roles) are kept beside them.
    /// </summary>
    public class MemberService : IMemberService
    {
        private static readonly Guid MemberType = ObjectTypes.GetGuid(UmbracoObjectTypes.Member);

        private readonly IScopeProvider _scopeProvider;
        private readonly IMemberTypeService _memberTypeService;
        private readonly IMemberGroupService _memberGroupService;

        public MemberService(IScopeProvider scopeProvider, IMemberTypeService memberTypeService, IMemberGroupService memberGroupService)
        {
            _scopeProvider = scopeProvider;
            _memberTypeService = memberTypeService;
            _memberGroupService = memberGroupService;
        }

        /// <summary>
        /// Occurs after members are saved.
        /// </summary>
        public static event TypedEventHandler<IMemberService, SaveEventArgs<IMember>> Saved;

        /// <summary>
        /// Occurs after members are deleted.
        /// </summary>
        public static event TypedEventHandler<IMemberService, DeleteEventArgs<IMember>> Deleted;

        public IMember GetById(int id)
            => Read(db => Build(db, NodeStore.Get(db, id, MemberType)));

        public IMember GetByKey(Guid key)
            => Read(db => Build(db, NodeStore.Get(db, key, MemberType)));

        /// <summary>
        /// Gets a page of the members, ordered by username.
        /// </summary>
        public IEnumerable<IMember> GetAll(long pageIndex, int pageSize, out long totalRecords)
        {
            var all = GetAllMembers().OrderBy(x => x.Username, StringComparer.OrdinalIgnoreCase).ToList();
            return NodeStore.Page(all, pageIndex, pageSize, out totalRecords);
        }

        /// <summary>
        /// Gets the members of the given ids, or every member when none is given.
        /// </summary>
        public IEnumerable<IMember> GetAllMembers(params int[] ids)
            => Read(db => NodeStore.GetAll(db, MemberType)
                .Where(x => ids == null || ids.Length == 0 || ids.Contains(x.NodeId))
                .Select(x => Build(db, x))
                .Where(x => x != null)
                .ToList());

        public IEnumerable<IMember> GetMembersByMemberType(string memberTypeAlias)
            => GetAllMembers().Where(x => string.Equals(x.ContentTypeAlias, memberTypeAlias, StringComparison.OrdinalIgnoreCase)).ToList();

        public void Save(IMember member, bool raiseEvents = true)
        {
            // No cancellable Saving event is raised first, unlike Umbraco, where a Saving handler
            // can stop the save. Here the member is always written, and only Saved is raised. A
            // member with an empty name is also stored here, where Umbraco throws an
            // ArgumentException.
            using (var scope = _scopeProvider.CreateScope())
            {
                var db = scope.Database;
                List<int> groups = null;
                if (member.HasIdentity)
                {
                    var stored = ContentData.Parse(NodeStore.GetData(db, member.Id));
                    groups = stored?.Groups;
                    if (stored != null && stored.UpdateDate == member.UpdateDate)
                        member.UpdateDate = DateTime.Now;
                }
                member.ParentId = Constants.System.Root;
                var node = NodeStore.Save(db, member, MemberType);
                var data = ContentData.From(member);
                data.Groups = groups;
                NodeStore.SetData(db, node.NodeId, data.Serialize());
                if (raiseEvents)
                    NodeStore.Raise(scope, Saved, this, new SaveEventArgs<IMember>(member, false), nameof(Saved));
                scope.Complete();
            }
        }

        /// <summary>
        /// Adds members (by username) to member groups (by name); a group that does not exist is created.
        /// </summary>
        public void AssignRoles(string[] usernames, string[] roleNames)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                var groupIds = (roleNames ?? new string[0]).Select(GetOrCreateGroup).ToList();
                UpdateGroups(scope.Database, usernames, groups => groups.Union(groupIds).ToList());
                scope.Complete();
            }
        }

        /// <summary>
        /// Removes members (by username) from member groups (by name).
        /// </summary>
        public void DissociateRoles(string[] usernames, string[] roleNames)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                var groupIds = (roleNames ?? new string[0]).Select(x => _memberGroupService.GetByName(x)).Where(x => x != null).Select(x => x.Id).ToList();
                UpdateGroups(scope.Database, usernames, groups => groups.Except(groupIds).ToList());
                scope.Complete();
            }
        }

        private int GetOrCreateGroup(string name)
        {
            var group = _memberGroupService.GetByName(name);
            if (group != null) return group.Id;
            group = new MemberGroup { Name = name, CreatorId = -1 };
            _memberGroupService.Save(group);
            return group.Id;
        }

        private static void UpdateGroups(IUmbracoDatabase db, string[] usernames, Func<List<int>, List<int>> update)
        {
            var names = new HashSet<string>(usernames ?? new string[0], StringComparer.OrdinalIgnoreCase);
            foreach (var node in NodeStore.GetAll(db, MemberType))
            {
                var data = ContentData.Parse(NodeStore.GetData(db, node.NodeId));
                if (data == null || data.Username == null || !names.Contains(data.Username)) continue;
                data.Groups = update(data.Groups ?? new List<int>());
                NodeStore.SetData(db, node.NodeId, data.Serialize());
            }
        }

        private IMember Build(IUmbracoDatabase db, NodeDto node)
        {
            if (node == null) return null;
            var data = ContentData.Parse(NodeStore.GetData(db, node.NodeId));
            var memberType = data == null ? null : _memberTypeService.Get(data.ContentTypeId);
            if (memberType == null) return null;
            var member = new Member(node.Text, data.Email, data.Username, memberType, data.IsApproved);
            data.ApplyTo(member);
            NodeStore.Apply(node, member);
            return member;
        }

        private T Read<T>(Func<IUmbracoDatabase, T> read)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                var result = read(scope.Database);
                scope.Complete();
                return result;
            }
        }
    }
}
