// Stand-in for the host CMS: the context of a deploy operation.
using System;
using System.Collections.Generic;

namespace Umbraco.Core.Deploy
{
    /// <summary>
    /// The context of a deploy operation, shared by the connectors while they process artifacts.
    /// </summary>
    public interface IDeployContext
    {
        /// <summary>
        /// Gets the id of the deploy session.
        /// </summary>
        Guid SessionId { get; }

        /// <summary>
        /// Gets the source of the files that the artifacts refer to.
        /// </summary>
        IFileSource FileSource { get; }

        /// <summary>
        /// Gets the next number of a sequence that is unique within the context.
        /// </summary>
        int NextSeq();

        /// <summary>
        /// Gets the items of the context.
        /// </summary>
        IDictionary<string, object> Items { get; }

        /// <summary>
        /// Gets an item of the context, or null.
        /// </summary>
        T Item<T>(string key);
    }
}
