using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Environments
{
    /// <summary>
    /// Environment that also accepts per-Udi options when building a manifest.
    /// </summary>
    public interface IUmbracoEnvironmentWithOptionsAwareManifest : IUmbracoEnvironment
    {
        /// <summary>
        /// Creates a manifest for a set of Udis.
        /// </summary>
        /// <param name="sessionId">The session Id.</param>
        /// <param name="items">The udis with target dependency handling options.</param>
        /// <param name="exclude">Entity types to exclude.</param>
        /// <returns>A manifest.</returns>
        /// <remarks>For a collection of udis, creates a manifest that contains artifact definitions.</remarks>
        /// <exception cref="ArgumentException">There is no source entity with that Udi.</exception>
        /// <exception cref="InvalidOperationException">There are no service to handle the artifact
        /// of that Udi, or not for that direction.</exception>
        Manifest CreateManifest(Guid sessionId, IEnumerable<UdiWithOptions> items, IEnumerable<string> exclude);

        /// <summary>
        /// Asynchronously creates a manifest for a set of Udis.
        /// </summary>
        /// <param name="sessionId">The session Id.</param>
        /// <param name="items">The udis with target dependency handling options.</param>
        /// <param name="exclude">Entity types to exclude.</param>
        /// <param name="token">A cancellation token.</param>
        /// <returns>A task that can be awaited.</returns>
        Task<Manifest> CreateManifestAsync(Guid sessionId, IEnumerable<UdiWithOptions> items, IEnumerable<string> exclude, CancellationToken token);
    }
}
