/*
 * Creates the umbracoDeployDependency and umbracoDeploySignature tables from their DTOs. Each
 * table is created only if the schema lacks it, so running the step on a database that already has
 * both does nothing.
 */
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Logging;
using Umbraco.Core.Migrations;

namespace Umbraco.Deploy.Persistence.Migrations
{
    internal class CreateTables : MigrationBase
    {
        public CreateTables(IMigrationContext migrationContext)
            : base(migrationContext)
        { }

        public override void Migrate()
        {
            Logger.Debug<CreateTables>("Looking for tables.");

            var tables = SqlSyntax.GetTablesInSchema(Context.Database).ToArray();
            // The name checks ignore case, so a table listed as umbracodeploydependency also
            // counts as present.
            var hasDependencies = tables.InvariantContains("umbracoDeployDependency");
            var hasSignatures = tables.InvariantContains("umbracoDeploySignature");

            if (!hasDependencies)
                Create.Table<DependencyDto>().Do();

            if (!hasSignatures)
                Create.Table<SignatureDto>().Do();

            Logger.Debug<CreateTables>("Done.");
        }
    }
}
