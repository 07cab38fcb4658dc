// Stand-in for the host CMS: the state of the runtime.
using System;

namespace Umbraco.Core
{
    /// <summary>
    /// The state of the runtime: the level it reached, and the url the site is reached at.
    /// </summary>
    public interface IRuntimeState
    {
        RuntimeLevel Level { get; }

        /// <summary>
        /// Gets the url of the site (scheme, host, port and application path), or null before it is known.
        /// </summary>
        Uri ApplicationUrl { get; }
    }
}
