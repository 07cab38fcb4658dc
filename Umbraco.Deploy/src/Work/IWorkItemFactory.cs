using System;
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Work.WorkItems;

namespace Umbraco.Deploy.Work
{
    /// <summary>
    /// Represents a factory for work items.
    /// </summary>
    /// <remarks>
    /// <para>Work item instances are injected with various services, and can therefore not be
    /// created directly by the code that uses them - they must be created by a factory instance,
    /// which is resolved from the container.</para>
    /// </remarks>
    public interface IWorkItemFactory
    {
        /// <summary>
        /// Creates a session work item.
        /// </summary>
        /// <returns>The newly created work item.</returns>
        SessionWorkItem CreateSession();

        /// <summary>
        /// Creates a session work item.
        /// </summary>
        /// <param name="id">The work item identifier.</param>
        /// <returns>The newly created work item.</returns>
        SessionWorkItem CreateSession(Guid id);

        /// <summary>
        /// Creates a source deploy work item.
        /// </summary>
        /// <param name="environment">The current environment.</param>
        /// <param name="sourceUrl">The source url.</param>
        /// <param name="sourceEnvironmentInfo">The source environment informations.</param>
        /// <param name="udis">The entity udis.</param>
        /// <param name="deployEntityTypes">The entity types to deploy.</param>
        /// <param name="skippedEntityTypes">The entity types to skip.</param>
        /// <param name="excludedEntityTypes">The entity types to exclude.</param>
        /// <returns>The newly created work item.</returns>
        SourceDeployWorkItem CreateSourceDeploy(CurrentEnvironment environment, Uri sourceUrl, IEnvironmentInfo sourceEnvironmentInfo, IEnumerable<Udi> udis, IEnumerable<string> deployEntityTypes, IEnumerable<string> skippedEntityTypes, IEnumerable<string> excludedEntityTypes);

        /// <summary>
        /// Creates a target partial restore work item.
        /// </summary>
        /// <param name="environment">The current environment.</param>
        /// <param name="sourceEnvironment">The source environment informations.</param>
        /// <param name="restoreRanges">The entity Udis to restore ranges.</param>
        /// <param name="selectEntityTypes">The entity types to select.</param>
        /// <param name="deployEntityTypes">The entity types to deploy.</param>
        /// <param name="ignoreEntityTypes">The entity types to ignore.</param>
        /// <param name="excludedEntityTypes">The entity types to exclude.</param>
        /// <returns>The newly created work item.</returns>
        TargetPartialRestoreWorkItem CreateTargetPartialRestore(CurrentEnvironment environment, IEnvironmentInfo sourceEnvironment, IEnumerable<UdiRange> restoreRanges, IList<string> selectEntityTypes, IList<string> deployEntityTypes, IList<string> ignoreEntityTypes, List<string> excludedEntityTypes);

        /// <summary>
        /// Creates a target restore work item.
        /// </summary>
        /// <param name="environment">The current environment.</param>
        /// <param name="sourceEnvironmentInfo">The source environment informations.</param>
        /// <param name="selectEntityTypes">The entity types to select.</param>
        /// <param name="deployEntityTypes">The entity types to deploy.</param>
        /// <param name="skippedEntityTypes">The entity types to skip.</param>
        /// <param name="excludedEntityTypes">The entity types to exclude.</param>
        /// <returns>The newly created work item.</returns>
        TargetRestoreWorkItem CreateTargetRestore(CurrentEnvironment environment, IEnvironmentInfo sourceEnvironmentInfo, IList<string> selectEntityTypes, IList<string> deployEntityTypes, IEnumerable<string> skippedEntityTypes, IEnumerable<string> excludedEntityTypes);
    }
}
