// Stand-in for the host CMS: the state of the runtime.
using System;
using Umbraco.Core;

namespace Umbraco.Web.Runtime
{
    /// <summary>
    /// The level the runtime runs at; the stand-in host boots straight to its level.
    /// </summary>
    public class RuntimeState : IRuntimeState
    {
        public RuntimeState(RuntimeLevel level) => Level = level;

        public RuntimeLevel Level { get; }

        /// <summary>
        /// The url of the site, taken from the first request that reaches it.
        /// </summary>
        public Uri ApplicationUrl { get; internal set; }
    }
}
