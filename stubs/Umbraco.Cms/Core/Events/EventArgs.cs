// Stand-in for the host CMS: the events that the host's services raise.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Umbraco.Core.Events
{
    /// <summary>
    /// A handler of an event raised by a typed sender.
    /// </summary>
    public delegate void TypedEventHandler<in TSender, in TEventArgs>(TSender sender, TEventArgs e);

    /// <summary>
    /// The arguments of an event that its handlers may cancel, when it can be cancelled.
    /// </summary>
    public class CancellableEventArgs : EventArgs
    {
        private bool _cancel;

        public CancellableEventArgs(bool canCancel = true)
        {
            CanCancel = canCancel;
        }

        public bool CanCancel { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the operation is cancelled.
        /// </summary>
        /// <exception cref="InvalidOperationException">The event cannot be cancelled.</exception>
        public bool Cancel
        {
            get => _cancel;
            set
            {
                if (!CanCancel) throw new InvalidOperationException("This event cannot be cancelled.");
                _cancel = value;
            }
        }
    }

    /// <summary>
    /// The arguments of an event about entities being saved, or saved.
    /// </summary>
    public class SaveEventArgs<TEntity> : CancellableEventArgs
    {
        public SaveEventArgs(IEnumerable<TEntity> entities, bool canCancel = true)
            : base(canCancel)
        {
            SavedEntities = entities?.ToArray() ?? throw new ArgumentNullException(nameof(entities));
        }

        public SaveEventArgs(TEntity entity, bool canCancel = true)
            : this(new[] { entity }, canCancel)
        { }

        public IEnumerable<TEntity> SavedEntities { get; }
    }

    /// <summary>
    /// The arguments of an event about entities being deleted, or deleted.
    /// </summary>
    public class DeleteEventArgs<TEntity> : CancellableEventArgs
    {
        public DeleteEventArgs(IEnumerable<TEntity> entities, bool canCancel = true)
            : base(canCancel)
        {
            DeletedEntities = entities?.ToArray() ?? throw new ArgumentNullException(nameof(entities));
        }

        public DeleteEventArgs(TEntity entity, bool canCancel = true)
            : this(new[] { entity }, canCancel)
        { }

        public IEnumerable<TEntity> DeletedEntities { get; }
    }

    /// <summary>
    /// The arguments of an event about entities being published, or published.
    /// </summary>
    public class PublishEventArgs<TEntity> : CancellableEventArgs
    {
        public PublishEventArgs(IEnumerable<TEntity> entities, bool canCancel = true)
            : base(canCancel)
        {
            PublishedEntities = entities?.ToArray() ?? throw new ArgumentNullException(nameof(entities));
        }

        public IEnumerable<TEntity> PublishedEntities { get; }
    }

    /// <summary>
    /// The move of an entity: the entity, and its path before the move.
    /// </summary>
    public class MoveEventInfo<TEntity>
    {
        public MoveEventInfo(TEntity entity, string originalPath)
        {
            Entity = entity;
            OriginalPath = originalPath;
        }

        public TEntity Entity { get; }

        public string OriginalPath { get; }
    }

    /// <summary>
    /// The arguments of an event about entities being moved (or trashed), or moved.
    /// </summary>
    public class MoveEventArgs<TEntity> : CancellableEventArgs
    {
        public MoveEventArgs(bool canCancel, params MoveEventInfo<TEntity>[] moveInfo)
            : base(canCancel)
        {
            MoveInfoCollection = moveInfo ?? throw new ArgumentNullException(nameof(moveInfo));
        }

        public MoveEventArgs(params MoveEventInfo<TEntity>[] moveInfo)
            : this(true, moveInfo)
        { }

        public IEnumerable<MoveEventInfo<TEntity>> MoveInfoCollection { get; }
    }

    /// <summary>
    /// The arguments of an event about an entity being copied, or copied.
    /// </summary>
    public class CopyEventArgs<TEntity> : CancellableEventArgs
    {
        public CopyEventArgs(TEntity copy, int parentId, bool canCancel = true)
            : base(canCancel)
        {
            Copy = copy;
            ParentId = parentId;
        }

        public TEntity Copy { get; }

        public int ParentId { get; }
    }
}
