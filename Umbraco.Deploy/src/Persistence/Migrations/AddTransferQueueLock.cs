/*
 * Adds the DeployTransferQueue row with id -800 and value 1 to umbracoLock. It inserts only when
 * no row with that id exists, so running the migration again adds no duplicate.
 */
using System.Linq;
using Umbraco.Core.Migrations;
using Umbraco.Core.Persistence;

namespace Umbraco.Deploy.Persistence.Migrations
{
    internal sealed class AddTransferQueueLock : MigrationBase
    {
        public AddTransferQueueLock(IMigrationContext context)
            : base(context)
        { }

        public override void Migrate()
        {
            if (!HasLock(-800))
            {
                Insert.IntoTable("umbracoLock").Row(new
                {
                    id = -800,
                    value = 1,
                    name = "DeployTransferQueue"
                }).Do();
            }
        }

        /// <summary>
        /// Counts rows with the given id through a parameterised query; any count above zero means
        /// present.
        /// </summary>
        private bool HasLock(int lockId)
        {
            var sql = Sql().SelectCount().From("umbracoLock").Where("id = @0", lockId);
            var count = Database.ExecuteScalar<int>(sql);
            return count > 0;
        }
    }
}
