// Stand-in for the host CMS: base classes holding entity identity.
using System;

namespace Umbraco.Core.Models.Entities
{
    /// <summary>
    /// Holds the identity of an entity.
    /// </summary>
    public abstract class EntityBase : IEntity
    {
        protected EntityBase()
        {
            CreateDate = UpdateDate = DateTime.Now;
        }

        public virtual int Id { get; set; }

        public virtual Guid Key { get; set; }

        public DateTime CreateDate { get; set; }

        public DateTime UpdateDate { get; set; }

        public virtual bool HasIdentity => Id != 0;
    }

    /// <summary>
    /// Holds the identity and tree position of an entity.
    /// </summary>
    public abstract class TreeEntityBase : EntityBase, IUmbracoEntity
    {
        private int _parentId;
        private ITreeEntity _parent;

        public virtual string Name { get; set; }

        public int CreatorId { get; set; }

        public int ParentId
        {
            get => _parent != null && _parent.HasIdentity ? _parent.Id : _parentId;
            set
            {
                _parentId = value;
                _parent = null;
            }
        }

        public string Path { get; set; }

        public int Level { get; set; }

        public int SortOrder { get; set; }

        public virtual bool Trashed { get; set; }

        public void SetParent(ITreeEntity parent)
        {
            _parent = parent;
            _parentId = parent?.Id ?? Constants.System.Root;
            if (parent != null)
                Level = parent.Level + 1;
        }
    }
}
