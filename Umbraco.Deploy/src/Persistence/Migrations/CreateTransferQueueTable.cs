/*
 * Creates the umbracoDeployTransferQueue table from QueueItemDto, and skips the step when the
 * table already exists.
 */
using Umbraco.Core.Migrations;

namespace Umbraco.Deploy.Persistence.Migrations
{
    internal class CreateTransferQueueTable : MigrationBase
    {
        public CreateTransferQueueTable(IMigrationContext migrationContext)
            : base(migrationContext)
        { }

        public override void Migrate()
        {
            if (!TableExists("umbracoDeployTransferQueue"))
                Create.Table<QueueItemDto>().Do();
        }
    }
}
