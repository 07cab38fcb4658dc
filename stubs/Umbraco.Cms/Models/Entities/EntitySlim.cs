// Stand-in for the host CMS: light entities returned by the entity service.
using System;

namespace Umbraco.Core.Models.Entities
{
    /// <summary>
    /// A light copy of a tree entity.
    /// </summary>
    public class EntitySlim : TreeEntityBase, IEntitySlim
    {
        public Guid NodeObjectType { get; set; }

        public bool HasChildren { get; set; }

        public bool IsContainer { get; set; }
    }

    /// <summary>
    /// A light copy of a content item or media item.
    /// </summary>
    public class ContentEntitySlim : EntitySlim
    {
        public string ContentTypeAlias { get; set; }
    }

    /// <summary>
    /// A light copy of a document.
    /// </summary>
    public class DocumentEntitySlim : ContentEntitySlim
    {
        public bool Published { get; set; }

        public bool Edited { get; set; }
    }

    /// <summary>
    /// A light copy of a media item.
    /// </summary>
    public class MediaEntitySlim : ContentEntitySlim
    {
    }
}
