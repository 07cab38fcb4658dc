using System;

namespace Umbraco.Deploy.Configuration
{
    /// <summary>
    /// Values combine bitwise: Culture | Hostname is 5, and All is 7.
    /// </summary>
    [Flags]
    public enum DomainsDeploymentOperations
    {
        /// <summary>
        /// No operation.
        /// </summary>
        None = 0,

        /// <summary>
        /// Domain operations on culture.
        /// </summary>
        Culture = 1,

        /// <summary>
        /// Domain operations on absolute path.
        /// </summary>
        AbsolutePath = 2 /* 1 << 1 */,

        /// <summary>
        /// Domain operations on hostname.
        /// </summary>
        Hostname = 4 /* 1 << 2 */,

        /// <summary>
        /// Domain operations on all properties.
        /// </summary>
        All = Culture | AbsolutePath | Hostname,

        /// <summary>
        /// Domains are not deployed: local domains are neither added, updated nor deleted.
        /// </summary>
        DoNothing = 8 /* 1 << 3 */,
    }
}
