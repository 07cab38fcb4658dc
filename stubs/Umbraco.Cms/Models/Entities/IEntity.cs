// Stand-in for the host CMS: the base identity of every stored entity.
using System;

namespace Umbraco.Core.Models.Entities
{
    /// <summary>
    /// An entity with an integer id and a unique key.
    /// </summary>
    public interface IEntity
    {
        int Id { get; set; }

        Guid Key { get; set; }

        DateTime CreateDate { get; set; }

        DateTime UpdateDate { get; set; }

        /// <summary>
        /// Gets a value indicating whether the entity has been given an id by its store.
        /// </summary>
        bool HasIdentity { get; }
    }

    /// <summary>
    /// An entity that sits in a tree.
    /// </summary>
    public interface ITreeEntity : IEntity
    {
        string Name { get; set; }

        int CreatorId { get; set; }

        int ParentId { get; set; }

        /// <summary>
        /// Gets or sets the comma-separated ids from the root ("-1") down to this entity.
        /// </summary>
        string Path { get; set; }

        int Level { get; set; }

        int SortOrder { get; set; }

        bool Trashed { get; }

        /// <summary>
        /// Sets the parent, and derives the parent id from it.
        /// </summary>
        void SetParent(ITreeEntity parent);
    }

    /// <summary>
    /// A tree entity of the CMS.
    /// </summary>
    public interface IUmbracoEntity : ITreeEntity
    {
    }

    /// <summary>
    /// A light entity as returned by the entity service.
    /// </summary>
    public interface IEntitySlim : IUmbracoEntity
    {
        Guid NodeObjectType { get; }

        bool HasChildren { get; }

        bool IsContainer { get; }
    }
}
