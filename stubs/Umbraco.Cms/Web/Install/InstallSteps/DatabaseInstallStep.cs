// Stand-in for the host CMS: the installer's database step.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Umbraco.Core.Logging;
using Umbraco.Core.Migrations.Install;
using Umbraco.Core.Scoping;
using Umbraco.Web.Install.Models;
using Umbraco.Web.Runtime;

namespace Umbraco.Web.Install.InstallSteps
{
    /// <summary>
    /// Creates the host's tables that the database does not hold yet (a new install, or an upgrade to a host
    /// version with more tables). It is due when a table is missing, or when the site's configured version is not the
    /// host's.
    /// </summary>
    public class DatabaseInstallStep : InstallSetupStep<object>
    {
        private readonly IScopeProvider _scopeProvider;
        private readonly ILogger _logger;

        public DatabaseInstallStep(IScopeProvider scopeProvider, ILogger logger)
            : base("DatabaseInstall", InstallationType.NewInstall | InstallationType.Upgrade)
        {
            _scopeProvider = scopeProvider;
            _logger = logger;
        }

        public override Task<InstallSetupResult> ExecuteAsync(object model)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                new DatabaseSchemaCreator(scope.Database, _logger).InitializeDatabaseSchema();
                scope.Complete();
            }

            return Task.FromResult(new InstallSetupResult(new Dictionary<string, object>()));
        }

        public override bool RequiresExecution(object model)
        {
            if (!RuntimeState.IsConfiguredVersionCurrent())
                return true;
            using (var scope = _scopeProvider.CreateScope())
            {
                var missing = new DatabaseSchemaCreator(scope.Database, _logger).GetMissingTables().Any();
                scope.Complete();
                return missing;
            }
        }
    }
}
