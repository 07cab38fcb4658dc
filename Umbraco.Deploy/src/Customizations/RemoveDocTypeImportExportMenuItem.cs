/*
 * Once Enable subscribes to the tree menu rendering event, each menu rendered for the document
 * types tree has its import and export entries removed before it is returned.
 */
using System.Linq;
using Umbraco.Core;
using Umbraco.Web.Trees;

namespace Umbraco.Deploy.Customizations
{
    internal static class RemoveDocTypeImportExportMenuItem
    {
        public static void Enable()
        {
            TreeControllerBase.MenuRendering += TreeControllerBase_MenuRendering;
        }

        private static void TreeControllerBase_MenuRendering(TreeControllerBase sender, MenuRenderingEventArgs e)
        {
            // Menus of every other tree pass through unchanged.
            if (sender.TreeAlias != "documentTypes")
                return;

            // The whitespace check skips items without an alias, and only the first item matching
            // each alias is removed.
            var importMenuItem = e.Menu.Items.FirstOrDefault(x => x.Alias.IsNullOrWhiteSpace() == false && x.Alias.Equals("importDocumentType"));
            if (importMenuItem != null)
                e.Menu.Items.Remove(importMenuItem);

            var exportItem = e.Menu.Items.FirstOrDefault(x => x.Alias.IsNullOrWhiteSpace() == false && x.Alias.Equals("exportDocumentType"));
            if (exportItem != null)
                e.Menu.Items.Remove(exportItem);

            var exportItemSetting = e.Menu.Items.FirstOrDefault(x => x.Alias.IsNullOrWhiteSpace() == false && x.Alias.Equals("export"));
            if (exportItemSetting != null)
                e.Menu.Items.Remove(exportItemSetting);
        }
    }
}
