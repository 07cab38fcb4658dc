/*
 * Logs at debug level, then calls the database's ClearDeploySignatures extension; the plan
 * schedules this step twice.
 */
using Umbraco.Core.Logging;
using Umbraco.Core.Migrations;
using Umbraco.Deploy.Extensions;

namespace Umbraco.Deploy.Persistence.Migrations
{
    internal class ClearSignatures : MigrationBase
    {
        public ClearSignatures(IMigrationContext migrationContext)
            : base(migrationContext)
        { }

        public override void Migrate()
        {
            Logger.Debug<ClearSignatures>("Clearing signatures.");

            Database.ClearDeploySignatures();
        }
    }
}
