/*
 * Implements the schema-mismatch resolver by refusing every call with NotSupportedException, whose
 * message names the interface to implement.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Umbraco.Deploy.Work;

namespace Umbraco.Deploy.Cloud.DeployFiles
{
    /// <inheritdoc />
    public class NullResolveSchemaMismatchService : IResolveSchemaMismatch
    {
        /// <inheritdoc />
        public Task<DeployFilesResult> ResolveMismatches(IEnumerable<string> udis, WorkAuditContext auditContext)
        {
            // The exception is thrown when the method is called, not wrapped in a returned task.
            throw new NotSupportedException(string.Format("Feature not supported, please provide an implementation of {0}", nameof(IResolveSchemaMismatch)));
        }
    }
}
