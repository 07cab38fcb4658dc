/*
 * Reports whether schema mismatches can be resolved, then resolves them asynchronously for UDI
 * strings within an audit context.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Umbraco.Deploy.Work.Mismatch
{
    public interface IResolveSchemaMismatch
    {
        bool CanResolveMismatches { get; }

        Task<MismatchResult> ResolveMismatches(IEnumerable<string> udis, WorkAuditContext auditContext);
    }
}
