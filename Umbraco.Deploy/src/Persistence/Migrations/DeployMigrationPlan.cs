/*
 * Declares the ordered Deploy migration chain under the plan name "Deploy.Migration". Each To step
 * names the state key that is reached once its migration has run.
 */
using Umbraco.Core.Migrations;

namespace Umbraco.Deploy.Persistence.Migrations
{
    public class DeployMigrationPlan : MigrationPlan
    {
        public DeployMigrationPlan()
            : base("Deploy.Migration")
        {
            // Append new steps at the end with new keys, since the existing keys identify states
            // that are already recorded. ClearSignatures appears twice, under two different keys.
            From(string.Empty)

                .To<CreateTables>("{110A184F-5B0B-4720-A601-59087EF6A833}")
                .To<AssignDefaultPermissions>("{737db8d6-c51c-47c8-8509-19320dcf9243}")
                .To<ClearSignatures>("{2a0891d3-c30d-47af-b1b9-89d39566ab2a}")

                .To<AssignDefaultPermissionsForTreeRestore>("{69129610-5d9a-49ae-9e66-34309d9f175e}")
                .To<AssignUpdatedPermissionsForQueueForTransfer>("{386f60e6-6e2f-432f-ba4f-de6c41186532}")
                .To<CreateTransferQueueTable>("{ace6c325-0eaa-43d3-bda2-42403a8757cd}")

                .To<ClearSignatures>("{c757ab7e-a3d0-4533-8cd9-9ce457927a81}")
                .To<AddTransferQueueLock>("{6d9b2927-4b44-4ac4-ace7-2b3de2aecb49}");
        }
    }
}
