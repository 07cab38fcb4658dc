using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models.Entities;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Environments
{
    /// <summary>
    /// Represents a remote of local Umbraco environment.
    /// </summary>
    /// <remarks>
    /// <para>Works at the environment level, ie it does not deal with entities and deployment, only at the
    /// environment level, and with sessions that group the individual API calls to the environment.</para>
    /// <para>Provides access to an environment.</para>
    /// <para>Three variations exist: a nil environment, a local environment, and a remote environment.</para>
    /// <para>Local and remote environments are based upon Umbraco.Deploy.Environments.UmbracoEnvironment,
    /// which provides the managed API. To make either local or remote happen, only the actual "request router"
    /// provided by Umbraco.Deploy.Environments.EnvRequestRouter to the Umbraco.Deploy.Environments.UmbracoEnvironment
    /// constructor needs to be specific. Local uses a UmbracoEnvironment.LocalEnvRequestRouter which
    /// implements the routing locally, and remote should use UmbracoEnvironment.RemoteEnvRequestRouter,
    /// which implements the routing remotelly either through HTTP REST API calls or other mechanisms to
    /// communicate with a remote server.</para>
    /// </remarks>
    public interface IUmbracoEnvironment
    {
        /// <summary>
        /// Gets the environment information.
        /// </summary>
        IEnvironmentInfo Environment { get; }

        #region Lifecycle

        /// <summary>
        /// Begins a synchronous session.
        /// </summary>
        /// <param name="sessionId">The session unique identifier.</param>
        void BeginSession(Guid sessionId);

        /// <summary>
        /// Begins an asynchronous session.
        /// </summary>
        /// <param name="sessionId">The session unique identifier.</param>
        /// <param name="token">A cancellation token.</param>
        /// <returns>A task that can be awaited.</returns>
        Task BeginSessionAsync(Guid sessionId, CancellationToken token);

        /// <summary>
        /// Completes a synchronous session.
        /// </summary>
        /// <param name="sessionId">The session unique identifier.</param>
        void CompleteSession(Guid sessionId);

        /// <summary>
        /// Completes a synchronous session.
        /// </summary>
        /// <param name="sessionId">The session unique identifier.</param>
        /// <param name="infos">The session complete informations.</param>
        void CompleteSession(Guid sessionId, CompleteInfos infos);

        /// <summary>
        /// Completes a session.
        /// </summary>
        /// <param name="sessionId">The session unique identifier.</param>
        /// <param name="token">A cancellation token.</param>
        /// <returns>A task that can be awaited.</returns>
        Task CompleteSessionAsync(Guid sessionId, CancellationToken token);

        /// <summary>
        /// Completes a session.
        /// </summary>
        /// <param name="sessionId">The session unique identifier.</param>
        /// <param name="infos">The session complete informations.</param>
        /// <param name="token">A cancellation token.</param>
        /// <returns>A task that can be awaited.</returns>
        Task CompleteSessionAsync(Guid sessionId, CompleteInfos infos, CancellationToken token);

        /// <summary>
        /// Aborts a synchronous session.
        /// </summary>
        /// <param name="sessionId">The session unique identifier.</param>
        void AbortSession(Guid sessionId);

        /// <summary>
        /// Aborts a synchronous session.
        /// </summary>
        /// <param name="sessionId">The session unique identifier.</param>
        /// <param name="infos">The session fail informations.</param>
        void AbortSession(Guid sessionId, FailInfos infos);

        /// <summary>
        /// Abortss a session.
        /// </summary>
        /// <param name="sessionId">The session unique identifier.</param>
        /// <param name="token">A cancellation token.</param>
        /// <returns>A task that can be awaited.</returns>
        Task AbortSessionAsync(Guid sessionId, CancellationToken token);

        /// <summary>
        /// Aborts a session.
        /// </summary>
        /// <param name="sessionId">The session unique identifier.</param>
        /// <param name="infos">The session fail informations.</param>
        /// <param name="token">A cancellation token.</param>
        /// <returns>A task that can be awaited.</returns>
        Task AbortSessionAsync(Guid sessionId, FailInfos infos, CancellationToken token);

        /// <summary>
        /// Reports progress to a synchronous session.
        /// </summary>
        /// <param name="sessionId">The sesssion unique identifier.</param>
        /// <param name="infos">The report progress informations.</param>
        void Report(Guid sessionId, CompleteInfos infos);

        /// <summary>
        /// Reports progress to a session.
        /// </summary>
        /// <param name="sessionId">The sesssion unique identifier.</param>
        /// <param name="infos">The report progress informations.</param>
        /// <param name="token">A cancellation token.</param>
        /// <returns>A task that can be awaited.</returns>
        Task ReportAsync(Guid sessionId, CompleteInfos infos, CancellationToken token);

        #endregion

        #region Sync actions

        /// <summary>
        /// Gets an artifact.
        /// </summary>
        /// <param name="sessionId">The session unique identifier.</param>
        /// <param name="udi">The unique identifier of the artifact.</param>
        /// <returns>The artifact.</returns>
        /// <remarks>Returns the artifact corresponding to the UDI, filtered on the local services configuration.
        /// Returns <c>null</c> if the artifact was not found or cannot be transfered.</remarks>
        IArtifact GetArtifact(Guid sessionId, Udi udi);

        /// <summary>
        /// Gets an artifact.
        /// </summary>
        /// <param name="sessionId">The session unique identifier.</param>
        /// <param name="udi">The unique identifier of the artifact.</param>
        /// <param name="token">A cancellation token.</param>
        /// <returns>The artifact.</returns>
        /// <remarks>Returns the artifact corresponding to the UDI, filtered on the local services configuration.
        /// Returns <c>null</c> if the artifact was not found or cannot be transfered.</remarks>
        Task<IArtifact> GetArtifactAsync(Guid sessionId, Udi udi, CancellationToken token);

        /// <summary>
        /// Creates a synchronous package.
        /// </summary>
        /// <param name="sessionId">The session unique identifier.</param>
        /// <param name="manifest">The manifest.</param>
        /// <returns>The artifact.</returns>
        Package CreatePackage(Guid sessionId, Manifest manifest);

        /// <summary>
        /// Creates an artifact package.
        /// </summary>
        /// <param name="sessionId">The session unique identifier.</param>
        /// <param name="manifest">The manifest.</param>
        /// <param name="token">A cancellation token.</param>
        /// <returns>The artifact package.</returns>
        Task<Package> CreatePackageAsync(Guid sessionId, Manifest manifest, CancellationToken token);

        /// <summary>
        /// Process a synchronous package.
        /// </summary>
        /// <param name="sessionId">The session unique identifier.</param>
        /// <param name="pkg">The package.</param>
        void ProcessPackage(Guid sessionId, Package pkg);

        /// <summary>
        /// Processes an artifact package.
        /// </summary>
        /// <param name="sessionId">The session unique identifier.</param>
        /// <param name="pkg">The package.</param>
        /// <param name="token">A cancellation token.</param>
        /// <returns>A task that can be awaited.</returns>
        Task ProcessPackageAsync(Guid sessionId, Package pkg, CancellationToken token);

        /// <summary>
        /// Creates a synchronous manifest for a set of Udis.
        /// </summary>
        /// <param name="sessionId">The current session id.</param>
        /// <param name="udis">The udis.</param>
        /// <param name="exclude">Entity types to exclude.</param>
        /// <returns>A manifest.</returns>
        /// <remarks>For a collection of udis, creates a manifest that contains artifact definitions.</remarks>
        /// <exception cref="ArgumentException">There is no target entity with that Udi.</exception>
        /// <exception cref="InvalidOperationException">There are no service to handle the artifact
        /// of that Udi, or not for that direction.</exception>
        Manifest CreateManifest(Guid sessionId, IEnumerable<Udi> udis, IEnumerable<string> exclude);

        /// <summary>
        /// Creates an artifact manifest for a set of Udis.
        /// </summary>
        /// <param name="sessionId">The current session id.</param>
        /// <param name="udis">The udis.</param>
        /// <param name="exclude">Entity types to exclude.</param>
        /// <param name="token">A cancellation token.</param>
        /// <returns>A task that will return the artifact manifest.</returns>
        /// <remarks>For a collection of udis, creates a manifest that contains artifact definitions.</remarks>
        /// <exception cref="ArgumentException">There is no target entity with that Udi.</exception>
        /// <exception cref="InvalidOperationException">There are no service to handle the artifact
        /// of that Udi, or not for that direction.</exception>
        Task<Manifest> CreateManifestAsync(Guid sessionId, IEnumerable<Udi> udis, IEnumerable<string> exclude, CancellationToken token);

        /// <summary>
        /// Creates a manifest from Udi ranges instead of single Udis; exclude lists entity types to
        /// leave out.
        /// </summary>
        Manifest CreateManifest(Guid sessionId, IEnumerable<UdiRange> ranges, IEnumerable<string> exclude);

        /// <summary>
        /// Asynchronous form of the range-based CreateManifest, with cancellation.
        /// </summary>
        Task<Manifest> CreateManifestAsync(Guid sessionId, IEnumerable<UdiRange> ranges, IEnumerable<string> exclude, CancellationToken token);

        /// <summary>
        /// Reviews a synchronous manifest.
        /// </summary>
        /// <param name="sessionId">The session unique identifier.</param>
        /// <param name="manifest">The manifest.</param>
        /// <remarks>Reviews the manifest, collecting dependencies (services can add dependencies) and
        /// removing artifacts that are not deployable, so that the manifest can then be processed by
        /// <see cref="UpdateManifest"/> and <see cref="CreatePackage"/>.</remarks>
        void ReviewManifest(Guid sessionId, Manifest manifest);

        /// <summary>
        /// Reviews an artifact manifest.
        /// </summary>
        /// <param name="sessionId">The session unique identifier.</param>
        /// <param name="manifest">The manifest.</param>
        /// <param name="token">A cancellation token.</param>
        /// <returns>A task that can be awaited.</returns>
        /// <remarks>Reviews the manifest, collecting dependencies (services can add dependencies) and
        /// removing artifacts that are not deployable, so that the manifest can then be processed by
        /// <see cref="UpdateManifest"/> and <see cref="CreatePackage"/>.</remarks>
        Task ReviewManifestAsync(Guid sessionId, Manifest manifest, CancellationToken token);

        /// <summary>
        /// Updates a synchronous manifest.
        /// </summary>
        /// <param name="sessionId">The session unique identifier.</param>
        /// <param name="manifest">The manifest.</param>
        /// <param name="exclude">Entity types to exclude.</param>
        /// <remarks>Updates the manifest, discovering dependencies (services can add dependencies) and
        /// removing artifacts that are not deployable, so that the manifest can then be processed by
        /// <see cref="CreatePackage"/>.</remarks>
        void UpdateManifest(Guid sessionId, Manifest manifest, IEnumerable<string> exclude);

        /// <summary>
        /// Updates an artifact manifest.
        /// </summary>
        /// <param name="sessionId">The session unique identifier.</param>
        /// <param name="manifest">The manifest.</param>
        /// <param name="exclude">Entity types to exclude.</param>
        /// <param name="token">A cancellation token.</param>
        /// <returns>A task that can be awaited.</returns>
        /// <remarks>Updates the manifest, discovering dependencies (services can add dependencies) and
        /// removing artifacts that are not deployable, so that the manifest can then be processed by
        /// <see cref="CreatePackageAsync"/>.</remarks>
        Task UpdateManifestAsync(Guid sessionId, Manifest manifest, IEnumerable<string> exclude, CancellationToken token);

        /// <summary>
        /// Gets the maximum identified request length.
        /// </summary>
        /// <param name="token">A cancellation token.</param>
        /// <returns>the maximum request length, in bytes.</returns>
        Task<long> GetMaxRequestLengthAsync(CancellationToken token);

        /// <summary>
        /// Uploads files.
        /// </summary>
        /// <param name="sessionId">The session Id.</param>
        /// <param name="udis">The udis of the files.</param>
        /// <param name="fileTypes">The file types collection.</param>
        /// <param name="maxLength">The maximum transfer length.</param>
        /// <param name="token">A cancellation token.</param>
        /// <returns>A task that can be awaited.</returns>
        Task UploadFilesAsync(Guid sessionId, IEnumerable<StringUdi> udis, IFileTypeCollection fileTypes, long maxLength, CancellationToken token);

        /// <summary>
        /// Asks this environment to check another environment.
        /// </summary>
        /// <param name="sessionId">The session unique identifier.</param>
        /// <param name="uri">The uri of the other environment.</param>
        /// <param name="token">A cancellation token.</param>
        /// <returns>A value indicating whether the other environment was ok with us.</returns>
        Task<bool> PingThat(Guid sessionId, Uri uri, CancellationToken token);

        /// <summary>
        /// Asks another environment to check this environment.
        /// </summary>
        /// <param name="sessionId">The session unique identifier.</param>
        /// <param name="token">A cancellation token.</param>
        /// <returns>A value indicating whether the other environment is ok with us.</returns>
        Task<bool> PingThis(Guid sessionId, CancellationToken token);

        /// <summary>
        /// Gets the content tree
        /// </summary>
        /// <param name="parentId">The parent identifier.</param>
        /// <param name="token">A cancellation token.</param>
        /// <returns>The child document entities.</returns>
        Task<IEnumerable<DocumentEntitySlim>> GetContentTree(int parentId, CancellationToken token);

        /// <summary>
        /// Gets the media tree
        /// </summary>
        /// <param name="parentId">The parent identifier.</param>
        /// <param name="token">A cancellation token.</param>
        /// <returns>The child media entities.</returns>
        Task<IEnumerable<MediaEntitySlim>> GetMediaTree(int parentId, CancellationToken token);

        #endregion

    }
}
