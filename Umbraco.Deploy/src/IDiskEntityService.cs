using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Services.Changes;
using Umbraco.Deploy.Disk;

namespace Umbraco.Deploy
{
    /// <summary>
    /// Manages deployment of entities.
    /// </summary>
    public interface IDiskEntityService
    {
        /// <summary>
        /// Writes artifacts on disk.
        /// </summary>
        void WriteArtifacts(IEnumerable<IArtifact> artifacts);

        /// <summary>
        /// Writes artifacts on disk.
        /// </summary>
        Task WriteArtifactsAsync(IEnumerable<IArtifact> artifacts);

        /// <summary>
        /// Deletes artifacts on disk.
        /// </summary>
        void DeleteArtifacts(IEnumerable<IArtifact> artifacts);

        /// <summary>
        /// Processes artifacts from disk.
        /// </summary>
        Task ProcessDiskReadAsync(Guid id, string statePath, string artifactPath, string eventTrigger);

        void RegisterDiskEntityType(string entityType);

        Task BootAsync();
    }
}
