/*
 * Imports users from disk whenever a DiskReadWorkItem raises its static Preparing event, using the
 * application root path and the item's logger and token.
 */
using System.Web.Hosting;
using Umbraco.Deploy.Cloud.Initializing;
using Umbraco.Deploy.Events;
using Umbraco.Deploy.Work.WorkItems;

namespace Umbraco.Deploy.Cloud.Events
{
    internal static class SetupDeployCoreEventListeners
    {
        public static void Enable()
        {
            // Each call adds another subscription, so calling Enable twice imports users twice.
            DiskReadWorkItem.Preparing += OnPreparing_ImportUsersForDiskReadWorkItem;
        }

        private static void OnPreparing_ImportUsersForDiskReadWorkItem(object sender, WorkItemEventArgs e)
        {
            // Other sender types are ignored, since the item supplies the logger and import
            // target.
            if (!(sender is DiskReadWorkItem item)) return;

            var cloudUsersInitializer =
                new CloudUsersInitializer(HostingEnvironment.MapPath("~"), item.Logger);
            cloudUsersInitializer.ImportUsersFromDisk(item, e.Token);
        }
    }
}
