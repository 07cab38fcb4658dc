// Stand-in for the host CMS: the exception raised when an entity that should exist is not found.
using System;

namespace Umbraco.Core.Persistence
{
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(object id, string message)
            : base(message)
        {
            Id = id;
        }

        /// <summary>
        /// Gets the identifier of the entity that was not found.
        /// </summary>
        public object Id { get; }
    }
}
