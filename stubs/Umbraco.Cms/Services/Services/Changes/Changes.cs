// Stand-in for the host CMS: the changes reported by the services' tree and type change events.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Umbraco.Core.Services.Changes
{
    /// <summary>
    /// How a tree item changed.
    /// </summary>
    [Flags]
    public enum TreeChangeTypes : byte
    {
        None = 0,
        RefreshAll = 1,
        RefreshNode = 2,
        RefreshBranch = 4,
        Remove = 8
    }

    /// <summary>
    /// How a content, media or member type changed.
    /// </summary>
    [Flags]
    public enum ContentTypeChangeTypes : byte
    {
        None = 0,
        Create = 1,
        RefreshMain = 2,
        RefreshOther = 4,
        Remove = 8
    }

    /// <summary>
    /// A change of a tree item.
    /// </summary>
    public class TreeChange<TItem>
    {
        public TreeChange(TItem changedItem, TreeChangeTypes changeTypes)
        {
            Item = changedItem;
            ChangeTypes = changeTypes;
        }

        public TItem Item { get; }

        public TreeChangeTypes ChangeTypes { get; }

        public EventArgs ToEventArgs() => new EventArgs(this);

        public class EventArgs : System.EventArgs
        {
            public EventArgs(IEnumerable<TreeChange<TItem>> changes)
            {
                Changes = changes.ToArray();
            }

            public EventArgs(TreeChange<TItem> change)
                : this(new[] { change })
            { }

            public IEnumerable<TreeChange<TItem>> Changes { get; }
        }
    }

    /// <summary>
    /// A change of a content, media or member type.
    /// </summary>
    public class ContentTypeChange<TItem>
    {
        public ContentTypeChange(TItem item, ContentTypeChangeTypes changeTypes)
        {
            Item = item;
            ChangeTypes = changeTypes;
        }

        public TItem Item { get; }

        public ContentTypeChangeTypes ChangeTypes { get; set; }

        public class EventArgs : System.EventArgs
        {
            public EventArgs(IEnumerable<ContentTypeChange<TItem>> changes)
            {
                Changes = changes.ToArray();
            }

            public EventArgs(ContentTypeChange<TItem> change)
                : this(new[] { change })
            { }

            public IEnumerable<ContentTypeChange<TItem>> Changes { get; }
        }
    }
}
