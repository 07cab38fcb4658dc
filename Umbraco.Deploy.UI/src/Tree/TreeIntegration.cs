/*
 * Adds Deploy actions to back-office tree menus and adjusts member tree nodes by handling the
 * static TreeControllerBase events. Start must run first: it subscribes the handlers and fills the
 * set of tree aliases taken from DeployConstants.DeployValidEntityTypes, and a second call
 * subscribes them again. When a menu renders, the node is matched to a registered deployable
 * entity type. Compare, queue, workspace, tree and partial restore items are then added according
 * to workspace settings and that type's options. Items the current user lacks permission for are
 * then removed, using permissions looked up for the node or for the root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Models.Membership;
using Umbraco.Core.Services;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Transfer;
using Umbraco.Deploy.UI.Actions;
using Umbraco.Web.Actions;
using Umbraco.Web.Models.Trees;
using Umbraco.Web.Trees;
using Umbraco.Web.WebApi;

namespace Umbraco.Deploy.UI.Tree
{
    public class TreeIntegration
    {
        /// <summary>
        /// Workspace settings that decide whether deploy options, restore options or both appear.
        /// </summary>
        private readonly IWorkspaces _workspaces;
        /// <summary>
        /// Resolves permission letters and action types to IAction instances for filtering and
        /// labels.
        /// </summary>
        private readonly ActionCollection _actions;
        /// <summary>
        /// Tree aliases that may receive deploy items. It stays empty until Start runs, so no items
        /// are added before then.
        /// </summary>
        private readonly HashSet<string> _allowedTreeTypes = new HashSet<string>();
        /// <summary>
        /// Relative base path that every dialog view URL is built from.
        /// </summary>
        private string _deployPluginPath = "../App_Plugins/Deploy/";

        public TreeIntegration(IWorkspaces workspaces, ActionCollection actions)
        {
            _workspaces = workspaces;
            _actions = actions;
        }

        public void Start()
        {
            // These are static events raised by every tree controller, so the handlers see all
            // trees in the back office.
            TreeControllerBase.TreeNodesRendering += TreeControllerBase_TreeNodesRendering;
            TreeControllerBase.MenuRendering += TreeControllerBase_MenuRendering;

            // Rebuilt on each Start. Only entity types with a non-empty tree alias contribute.
            _allowedTreeTypes.Clear();

            foreach (var item in DeployConstants.DeployValidEntityTypes.Where(x => !string.IsNullOrEmpty(x.TreeAlias)))
            {
                _allowedTreeTypes.Add(item.TreeAlias);
            }
        }

        private void TreeControllerBase_TreeNodesRendering(TreeControllerBase sender, TreeNodesRenderingEventArgs e)
        {
            var treeAlias = GetTreeAlias(sender, e);

            // Member nodes get their menu URL rewritten only when member deployment is enabled and
            // the workspace allows deploy options. The URL embeds the node id with the application
            // and culture fixed.
            if (treeAlias == "member" && IsMemberBackOfficeDeploymentEnabled() && _workspaces.AllowDeployOptions())
            {
                foreach (var node in e.Nodes)
                {
                    node.MenuUrl = "/umbraco/backoffice/UmbracoTrees/MemberTree/GetMenu?id=" + node.Id +
                                   "&application=member&tree=&use=main&culture=en-US";
                }
            }
        }

        private bool IsMemberBackOfficeDeploymentEnabled() // checks whether back office deployment is enabled for members
        {
            // A missing "member" registration means disabled, and more than one makes
            // SingleOrDefault throw.
            var registeredType = DeployConstants.DeployValidEntityTypes.SingleOrDefault(x => x.EntityType == "member");
            if (registeredType == null)
            {
                return false;
            }
            // Enabled when the member type supports either queueing for transfer or partial
            // restore.
            return registeredType.Options.SupportsQueueForTransfer || registeredType.Options.SupportsPartialRestore;
        }

        private void TreeControllerBase_MenuRendering(TreeControllerBase sender, MenuRenderingEventArgs e)
        {
            var treeAlias = GetTreeAlias(sender, e);
            // Clearing happens before any deploy item is added, so a non-root member node ends up
            // with only the items added below.
            if (treeAlias == "member" && IsMemberBackOfficeDeploymentEnabled() && e.NodeId != "-1") // clear the menu items if 'All Members' (nodeid = -1) node is not clicked
            {
                e.Menu.Items.Clear();
            }

            // The entity type must match both the tree alias and the node id. No match leaves the
            // menu as is, and two matches make SingleOrDefault throw.
            var registeredDeployableEntity = DeployConstants.DeployValidEntityTypes.SingleOrDefault(x => x.TreeAlias == treeAlias && x.MatchesNodeId(e.NodeId));
            if (registeredDeployableEntity == null)
                return;

            // Returning here also skips the permission filtering at the end, so such menus keep
            // every item.
            if (!_allowedTreeTypes.Contains(treeAlias))
                return;

            // Only the first deploy item added gets a separator. For example, if Compare is
            // skipped, the queue item carries the separator instead.
            var hasSeparator = false;

            if (CanCompare(e.NodeId, registeredDeployableEntity))
            {
                var compareAction = new MenuItem("deployCompare", "Compare") { Icon = "firewire" };
                compareAction.LaunchDialogView(_deployPluginPath + "views/dialogs/compare.html", "Compare");
                // Compare is always the first candidate, so it sets its separator unconditionally.
                compareAction.SeparatorBefore = true;
                e.Menu.Items.Add(compareAction);
                hasSeparator = true;
            }

            if (CanQueueForTransfer(e.NodeId, registeredDeployableEntity))
            {
                // The third argument asks for a separator only when no earlier deploy item placed
                // one, and the fourth marks the item as opening a dialog.
                var queueAction = AddActionNode<ActionQueueForTransfer>(sender, e.Menu, hasSeparator == false, true);
                queueAction.LaunchDialogView(_deployPluginPath + "views/dialogs/addtoqueue.html", "Queue for transfer");
                hasSeparator = true;
            }

            // Workspace restore is offered only on the "-1" root of the content or media tree.
            if (CanWorkspaceRestore(e.NodeId, treeAlias))
            {
                var restoreAction = AddActionNode<ActionDeployRestore>(sender, e.Menu, hasSeparator == false, true);
                restoreAction.LaunchDialogView(_deployPluginPath + "views/dialogs/restore.html", "Workspace restore");
                hasSeparator = true;
            }

            if (CanTreeRestore(e.NodeId, registeredDeployableEntity))
            {
                var treeRestoreAction = AddActionNode<ActionDeployTreeRestore>(sender, e.Menu, hasSeparator == false, true);
                treeRestoreAction.LaunchDialogView(_deployPluginPath + "views/dialogs/tree-restore.html", "Tree restore");
                hasSeparator = true;
            }

            if (CanPartialRestore(e.NodeId, registeredDeployableEntity))
            {
                var partialRestoreAction = AddActionNode<ActionPartialRestore>(sender, e.Menu, hasSeparator == false, true);
                partialRestoreAction.LaunchDialogView(_deployPluginPath + "views/dialogs/partial-restore.html", "Partial restore");
                hasSeparator = true;
            }

            // Letters come from every permission entry returned for the node, flattened and
            // de-duplicated.
            var currentUserAssignedPermissions = GetAssignedPermissionsForCurrentUser(sender, e)
                .SelectMany(c => c.AssignedPermissions).Distinct().ToArray();
            // Each allowed action is wrapped in a MenuItem only so its Action can be compared
            // during filtering.
            var userAllowedMenuItems =
                    _actions.GetByLetters(currentUserAssignedPermissions).Select(x => new MenuItem(x, ""));
            FilterUserAllowedMenuItems(e.Menu, userAllowedMenuItems);
        }

        private static string GetTreeAlias(TreeControllerBase sender, TreeRenderingEventArgs e)
        {
            // Section root nodes have no controller alias, so the "TreeType" query string is used,
            // and the result may be null.
            var treeAlias = sender.TreeAlias;
            if (string.IsNullOrEmpty(treeAlias))
            {
                // Not available for sections root nodes so get it from querystring (case insensitive)
                treeAlias = e.QueryStrings.Get("TreeType");
            }

            return treeAlias;
        }

        private bool CanCompare(string nodeId, DeployRegisteredEntityTypeDetail registeredDeployableEntity)
        {
            // Needs either deploy or restore options, and is never offered on the "-1" root.
            return (_workspaces.AllowDeployOptions() || _workspaces.AllowRestoreOptions()) && nodeId != "-1" && registeredDeployableEntity.Options.CanCompare(nodeId);
        }

        private bool CanQueueForTransfer(string nodeId, DeployRegisteredEntityTypeDetail registeredDeployableEntity)
        {
            // Queueing depends only on deploy options and on the entity type's own check for this
            // node.
            return _workspaces.AllowDeployOptions() && registeredDeployableEntity.Options.CanQueueForTransfer(nodeId);
        }

        private bool CanWorkspaceRestore(string nodeId, string treeAlias)
        {
            return _workspaces.AllowRestoreOptions() && nodeId == "-1" && (treeAlias == "content" || treeAlias == "media");
        }

        private bool CanTreeRestore(string nodeId, DeployRegisteredEntityTypeDetail registeredDeployableEntity)
        {
            // Tree restore depends on restore options and on the entity type's own check for this
            // node.
            return _workspaces.AllowRestoreOptions() && registeredDeployableEntity.Options.CanRestore(nodeId);
        }

        private bool CanPartialRestore(string nodeId, DeployRegisteredEntityTypeDetail registeredDeployableEntity)
        {
            // At "-1" the entity type must also support partial restore from root. "all-members"
            // is always excluded.
            return _workspaces.AllowRestoreOptions() && registeredDeployableEntity.Options.CanPartialRestore(nodeId)
                   && ((nodeId != "-1" || registeredDeployableEntity.Options.SupportsPartialRestoreFromRoot)
                   && nodeId != "all-members"); // partial restore can also be disabled from root ("-1" or "all-members")
        }

        private void FilterUserAllowedMenuItems(MenuItemCollection menuWithAllItems, IEnumerable<MenuItem> userAllowedMenuItems)
        {
            // Only the actions behind allowed items matter, and items without an action are
            // dropped.
            var userAllowedActions = userAllowedMenuItems.Where(x => x.Action != null).Select(x => x.Action).ToArray();

            //get all the menu items that have a permission-assignable action the user is not allowed to use
            var itemsToRemove = menuWithAllItems.Items.Where(
                a => a.Action != null
                     && a.Action.CanBePermissionAssigned
                     && (!a.Action.CanBePermissionAssigned
                         || !userAllowedActions.Contains(a.Action))).ToList();

            //So normally the create node ui is before the 'deployQueueForTransfer' & 'deployPartialRestore' items so it shows up before the create button
            //so if a user doesn't have access to any children but they do have access to transfer and restore then the create menu won't show up.
            //We could re-arrange the menu items here but ideally we want to actually figure out if the create menu item is going to be hidden
            //before the menu items are revealed since it will cause a flicker.
            if (itemsToRemove.Select(x => x.Alias).ContainsAll(new[] { "deployQueueForTransfer", "deployPartialRestore" }))
            {
                // This runs only when both deploy aliases are being removed. A menu that never had
                // one of them does not trigger it.
                var compareMenuItem = menuWithAllItems.Items.SingleOrDefault(x => x.Alias == "deployCompare");
                if (compareMenuItem != null)
                {
                    // deployCompare menu item must be removed too - it does not have any child node, so the create button will still disappear
                    itemsToRemove.Add(compareMenuItem);
                }
            }

            foreach (var item in itemsToRemove)
            {
                menuWithAllItems.Items.Remove(item);

                // A removed item must not stay the default, so the default alias is cleared when
                // it matched.
                if (menuWithAllItems.DefaultMenuAlias == item.Alias)
                    menuWithAllItems.DefaultMenuAlias = null;
            }
        }

        private MenuItem AddActionNode<TAction>(
            TreeControllerBase sender, MenuItemCollection menu,
            bool hasSeparator = false, bool opensDialog = false)
            where TAction : IAction
        {
            // convert that IAction into a MenuItem
            return menu.Items.Add<TAction>(sender.Services.TextService.Localize("actions", _actions.GetAction<TAction>().Alias), hasSeparator, opensDialog);
        }

        /// <summary>
        /// Since umbraco's permission lookup for documents doesn't support level 0, we need to do it ourselves
        /// </summary>
        private static EntityPermissionCollection GetAssignedPermissionsForCurrentUser(
            TreeControllerBase sender, MenuRenderingEventArgs e)
        {
            // A numeric node id is looked up directly. Any other id, such as "all-members", falls
            // back to the system root. For example, "1053" gives [1053] and "-1" gives [-1].
            var pathIds = new List<int>();

            if (int.TryParse(e.NodeId, out int entityId))
            {
                pathIds.Add(entityId);
            }
            else
            {
                pathIds.Add(Constants.System.Root);
            }

            // Permissions are read for the current user on exactly that one path id.
            return sender.Services.UserService.GetPermissions(sender.Security.CurrentUser, pathIds.ToArray());
        }
    }
}
