// Stand-in for the host CMS: relations between nodes and their types.
using System;
using Umbraco.Core.Models.Entities;

namespace Umbraco.Core.Models
{
    public interface IRelationType : IEntity
    {
        string Name { get; set; }

        string Alias { get; set; }

        bool IsBidirectional { get; set; }

        /// <summary>
        /// Gets or sets the object type of the parents, or null for any.
        /// </summary>
        Guid? ParentObjectType { get; set; }

        Guid? ChildObjectType { get; set; }
    }

    public class RelationType : EntityBase, IRelationType
    {
        public RelationType(string alias, string name)
            : this(name, alias, false, null, null)
        { }

        public RelationType(string name, string alias, bool isBidrectional, Guid? parentObjectType, Guid? childObjectType)
        {
            Name = name;
            Alias = alias;
            IsBidirectional = isBidrectional;
            ParentObjectType = parentObjectType;
            ChildObjectType = childObjectType;
        }

        public string Name { get; set; }

        public string Alias { get; set; }

        public bool IsBidirectional { get; set; }

        public Guid? ParentObjectType { get; set; }

        public Guid? ChildObjectType { get; set; }
    }

    public interface IRelation : IEntity
    {
        int ParentId { get; set; }

        int ChildId { get; set; }

        IRelationType RelationType { get; set; }

        int RelationTypeId { get; }

        string Comment { get; set; }
    }

    public class Relation : EntityBase, IRelation
    {
        public Relation(int parentId, int childId, IRelationType relationType)
        {
            ParentId = parentId;
            ChildId = childId;
            RelationType = relationType ?? throw new ArgumentNullException(nameof(relationType));
        }

        public int ParentId { get; set; }

        public int ChildId { get; set; }

        public IRelationType RelationType { get; set; }

        public int RelationTypeId => RelationType.Id;

        public string Comment { get; set; }
    }
}
