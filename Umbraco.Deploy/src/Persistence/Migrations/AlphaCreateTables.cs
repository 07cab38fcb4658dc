/*
 * Migration step that reads the table names in the database schema once and creates the dependency
 * and signature tables only where no matching name is found, so running it again on an already
 * migrated database leaves existing tables alone.
 */
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Logging;
using Umbraco.Core.Migrations;

namespace Umbraco.Deploy.Persistence.Migrations
{
    // creates, when missing:
    // - dependencies table
    // - signatures table
    internal class AlphaCreateTables : MigrationBase
    {
        public AlphaCreateTables(IMigrationContext migrationContext)
            : base(migrationContext)
        { }

        public override void Migrate()
        {
            Logger.Debug<AlphaCreateTables>("Looking for tables.");

            // ToArray collects the names into one array, so both lookups below search the same
            // list.
            var tables = SqlSyntax.GetTablesInSchema(Context.Database).ToArray();

            var hasDependencies = tables.InvariantContains("umbracoDeployDependency");
            var hasSignatures = tables.InvariantContains("umbracoDeploySignature");

            if (!hasDependencies)
            {
                Create.Table<DependencyDto>().Do();
            }

            if (!hasSignatures)
            {
                Create.Table<SignatureDto>().Do();
            }

            Logger.Debug<AlphaCreateTables>("Done.");
        }
    }
}
