using System.Collections.Generic;
using System.Threading.Tasks;
using Umbraco.Deploy.Work;

namespace Umbraco.Deploy.Cloud.DeployFiles
{
    /// <summary>
    /// Contract for resolving schema mismatch related to deploying files and directories
    /// </summary>
    public interface IResolveSchemaMismatch
    {
        /// <summary>
        /// The result reports failure through DeployFilesResult, whose FailedWithMessage requires
        /// non-empty error text.
        /// </summary>
        Task<DeployFilesResult> ResolveMismatches(IEnumerable<string> udis, WorkAuditContext auditContext);
    }
}
