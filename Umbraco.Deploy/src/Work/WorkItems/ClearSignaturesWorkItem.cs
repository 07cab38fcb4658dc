/*
 * Deletes the stored deploy signatures and dependencies from the database inside one deploy scope,
 * and writes progress lines to the work item's log. The context is told execution has started and
 * the log is initialised before any log lines are appended.
 */
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Core.Logging;
using Umbraco.Deploy.Extensions;
using Umbraco.Deploy.Persistence;

namespace Umbraco.Deploy.Work.WorkItems
{
    public class ClearSignaturesWorkItem :  LoggingWorkItemBase
    {

        private readonly IDeployScopeProvider _deployScopeProvider;
        private readonly ILogger _logger;

        public ClearSignaturesWorkItem(IDeployScopeProvider deployScopeProvider, ILogger logger)
            : base(logger)
        {
            _deployScopeProvider = deployScopeProvider;
            _logger = logger;
        }

        public override Task ExecuteAsync(IWorkContext context, CancellationToken token)
        {
            context.Executing();
            Initialize(context, token);

            using (var scope = _deployScopeProvider.CreateDeployScope(false))
            {
                AppendLogLine("CLEARING SIGNATURES AND DEPENDENCIES FROM DATABASE.");
                _logger.Info<ClearSignaturesWorkItem>("Clearing signatures and dependencies from database.");
                scope.Database.ClearDeploySignatures();
                // Completing the scope before it is disposed keeps the cleared rows.
                scope.Complete();
            }

            AppendLogLine();
            AppendLogLine("DONE.");

            // All the work above runs synchronously, so an already completed task is returned.
            return Async.CompletedTask;
        }
    }

}
