// Stand-in for the host CMS: runs a migration plan from the state stored in the key-value table.
using Umbraco.Core.Logging;
using Umbraco.Core.Scoping;
using Umbraco.Core.Services;

namespace Umbraco.Core.Migrations.Upgrade
{
    /// <summary>
    /// Brings the database to the final state of a plan, keeping the state reached in the key-value service.
    /// </summary>
    public class Upgrader
    {
        public Upgrader(MigrationPlan plan)
        {
            Plan = plan;
        }

        public MigrationPlan Plan { get; }

        public string Name => Plan.Name;

        /// <summary>
        /// Gets the key of the state value in the key-value service.
        /// </summary>
        public string StateValueKey => "Umbraco.Core.Upgrader.State+" + Name;

        /// <summary>
        /// Runs the migrations that have not run yet; each migration and the state it reaches are
        /// committed together.
        /// </summary>
        public void Execute(IScopeProvider scopeProvider, IMigrationBuilder migrationBuilder, IKeyValueService keyValueService, ILogger logger)
        {
            var state = keyValueService.GetValue(StateValueKey) ?? string.Empty;
            if (state == Plan.FinalState)
            {
                logger.Debug<Upgrader>("Plan {Plan} is at its final state.", Name);
                return;
            }

            logger.Info<Upgrader>("Starting plan {Plan} at state {State}.", Name, state);
            while (state != Plan.FinalState)
            {
                using (var scope = scopeProvider.CreateScope())
                {
                    var next = Plan.ExecuteNext(new MigrationContext(scope.Database, logger), state, migrationBuilder, logger);
                    keyValueService.SetValue(StateValueKey, next);
                    scope.Complete();
                    state = next;
                }
            }

            logger.Info<Upgrader>("Plan {Plan} is at its final state {State}.", Name, state);
        }
    }
}
