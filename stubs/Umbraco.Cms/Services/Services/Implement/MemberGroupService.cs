// Stand-in for the host CMS: the member group service, keeping member groups in umbracoNode.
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
    /// Implements <see cref="IMemberGroupService"/>: a member group is a row of umbracoNode (object type MemberGroup)
    /// whose text is its name.
    /// </summary>
    public class MemberGroupService : IMemberGroupService
    {
        private static readonly Guid MemberGroupType = ObjectTypes.GetGuid(UmbracoObjectTypes.MemberGroup);

        private readonly IScopeProvider _scopeProvider;

        public MemberGroupService(IScopeProvider scopeProvider)
        {
            _scopeProvider = scopeProvider;
        }

        /// <summary>
        /// Occurs after member groups are saved.
        /// </summary>
        public static event TypedEventHandler<IMemberGroupService, SaveEventArgs<IMemberGroup>> Saved;

        /// <summary>
        /// Occurs after member groups are deleted.
        /// </summary>
        public static event TypedEventHandler<IMemberGroupService, DeleteEventArgs<IMemberGroup>> Deleted;

        public IEnumerable<IMemberGroup> GetAll()
            => Read(db => NodeStore.GetAll(db, MemberGroupType).OrderBy(x => x.Text).Select(Build).ToList());

        public IMemberGroup GetById(int id)
            => Read(db => Build(NodeStore.Get(db, id, MemberGroupType)));

        public IEnumerable<IMemberGroup> GetByIds(IEnumerable<int> ids)
        {
            var wanted = new HashSet<int>(ids ?? Enumerable.Empty<int>());
            return Read(db => NodeStore.GetAll(db, MemberGroupType).Where(x => wanted.Contains(x.NodeId)).Select(Build).ToList());
        }

        public IMemberGroup GetByName(string name)
            => Read(db => Build(db.Fetch<NodeDto>("SELECT * FROM umbracoNode WHERE nodeObjectType = @0 AND text = @1", MemberGroupType, name).FirstOrDefault()));

        /// <summary>
        /// Saves a member group; a new one takes the id reserved for its key, if any.
        /// </summary>
        public void Save(IMemberGroup memberGroup, bool raiseEvents = true)
        {
            if (string.IsNullOrWhiteSpace(memberGroup.Name))
                throw new InvalidOperationException("A member group needs a name.");
            // No cancellable Saving event is raised before the write, unlike Umbraco, where a
            // Saving handler can cancel the save. Here every call with a name reaches the
            // database, and only Saved is raised afterwards.
            using (var scope = _scopeProvider.CreateScope())
            {
                var db = scope.Database;
                if (memberGroup.Key == Guid.Empty) memberGroup.Key = Guid.NewGuid();
                var node = memberGroup.HasIdentity ? NodeStore.Get(db, memberGroup.Id, MemberGroupType) : null;
                if (node == null)
                {
                    node = NodeStore.Get(db, memberGroup.Key, ObjectTypes.GetGuid(UmbracoObjectTypes.IdReservation)) ?? new NodeDto();
                    node.ParentId = Constants.System.Root;
                    node.Level = 1;
                    node.SortOrder = 0;
                    node.NodeObjectType = MemberGroupType;
                    node.CreateDate = memberGroup.CreateDate;
                    if (node.NodeId == 0)
                    {
                        node.Path = "-1";
                        db.Insert(node);
                    }
                    node.Path = "-1," + node.NodeId;
                }
                node.UniqueId = memberGroup.Key;
                node.Text = memberGroup.Name;
                node.UserId = memberGroup.CreatorId;
                db.Update(node);
                memberGroup.Id = node.NodeId;
                memberGroup.UpdateDate = DateTime.Now;
                if (raiseEvents)
                    NodeStore.Raise(scope, Saved, this, new SaveEventArgs<IMemberGroup>(memberGroup, false), nameof(Saved));
                scope.Complete();
            }
        }

        private static IMemberGroup Build(NodeDto node)
            => node == null ? null : new MemberGroup
            {
                Id = node.NodeId,
                Key = node.UniqueId,
                Name = node.Text,
                CreatorId = node.UserId ?? -1,
                CreateDate = node.CreateDate,
                UpdateDate = node.CreateDate
            };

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
