// Stand-in for the host CMS: the entries of a back-office tree node's menu.
using System;
using System.Collections.Generic;
using Umbraco.Core.Composing;
using Umbraco.Web.Actions;

namespace Umbraco.Web.Models.Trees
{
    /// <summary>
    /// The entries of a menu, in display order.
    /// </summary>
    public class MenuItemList : List<MenuItem>
    {
        /// <summary>
        /// Adds the entry of an action (the host's instance of it, from its actions) and returns it.
        /// </summary>
        public MenuItem Add<T>(string name, bool hasSeparator = false, bool opensDialog = false)
            where T : IAction
        {
            var actions = Current.HasFactory ? Current.Factory.TryGetInstance<ActionCollection>() : null;
            IAction action = actions != null ? actions.GetAction<T>() : default(T);
            if (action == null)
                action = (IAction)Activator.CreateInstance(typeof(T));
            var item = new MenuItem(action, name)
            {
                SeparatorBefore = hasSeparator,
                OpensDialog = opensDialog
            };
            Add(item);
            return item;
        }
    }
}
