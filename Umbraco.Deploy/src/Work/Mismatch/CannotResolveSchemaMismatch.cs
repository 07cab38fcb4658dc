/*
 * Reports that schema mismatches cannot be resolved: CanResolveMismatches always returns false and
 * ResolveMismatches always throws NotSupportedException, so callers must check the flag before
 * calling.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Umbraco.Deploy.Work.Mismatch
{
    /// <summary>
    /// Used when we are unable to resolve schema mismatches 
    /// </summary>
    public class CannotResolveSchemaMismatch : IResolveSchemaMismatch
    {
        public bool CanResolveMismatches
        {
            get { return false; }
        }
        public Task<MismatchResult> ResolveMismatches(IEnumerable<string> udis, WorkAuditContext auditContext)
        {
            throw new System.NotSupportedException($"The registered {nameof(IResolveSchemaMismatch)} does not support resolving mismatches");
        }
    }
}
