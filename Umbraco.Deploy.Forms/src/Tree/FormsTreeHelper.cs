/*
 * Builds the remote-side tree listings for forms, data sources and prevalue sources as lists of
 * RemoteTreeNode, reading all data through UmbracoFormsCompatibility. The forms tree is nested:
 * parent "-1" lists the root folders and then the root forms. A folder node's id is its Guid with
 * the "folder-" prefix, so a later request that passes that id as parentId lists that folder's
 * subfolders and forms. Data sources and prevalue sources are flat lists answered only at root and
 * sorted by name. Any other parentId, such as a bare form id, yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Mvc;
using Umbraco.Forms.Core.Services;
using Umbraco.Forms.Core;
using Umbraco.Core.Composing;
using Umbraco.Forms.Core.Interfaces;
using Form = Umbraco.Forms.Core.Models.Form;

namespace Umbraco.Deploy.Forms.Tree
{
    internal static class FormsTreeHelper
    {
        /// <summary>
        /// The prefix separates folder ids from form ids. Only prefixed ids are expanded, so forms
        /// never get children.
        /// </summary>
        private const string _folderPrefix = "folder-";

        public static IEnumerable<RemoteTreeNode> GetFormsTree(string parentId)
        {
            var menuItems = new List<RemoteTreeNode>();

            // Folders are added before forms, so under each parent the folders are listed first.
            if (parentId == "-1")
            {
                var folders = UmbracoFormsCompatibility.GetFoldersAtRoot();
                AddFolders(menuItems, parentId, folders);

                var forms = UmbracoFormsCompatibility.GetFormsAtRoot();
                AddForms(menuItems, parentId, forms);
            }
            else if (parentId.StartsWith(_folderPrefix))
            {
                // Replace removes every occurrence of the prefix, not only the leading one. For
                // example, "folder-" followed by a Guid string leaves just the Guid. If the rest
                // is not a Guid, Guid.Parse throws FormatException.
                Guid folderId = Guid.Parse(parentId.Replace(_folderPrefix, string.Empty));
                var folders = UmbracoFormsCompatibility.GetFolderChildren(folderId);
                AddFolders(menuItems, parentId, folders);

                var forms = UmbracoFormsCompatibility.GetFormChildren(folderId);
                AddForms(menuItems, parentId, forms);
            }

            return menuItems;
        }

        /// <summary>
        /// Folders arrive as object and are read through compatibility accessors. Each one is
        /// marked HasChildren without checking its contents, so an empty folder still shows an
        /// expander.
        /// </summary>
        private static void AddFolders(List<RemoteTreeNode> menuItems, string parentId, IEnumerable<object> folders)
        {
            menuItems.AddRange(folders.Select(x => new RemoteTreeNode
            {
                Id = _folderPrefix + UmbracoFormsCompatibility.GetFolderId(x).ToString(),
                Title = UmbracoFormsCompatibility.GetFolderName(x),
                Icon = "icon-folder",
                ParentId = parentId,
                HasChildren = true
            }));
        }

        /// <summary>
        /// Forms are leaves, and their ids carry no prefix, so GetFormsTree returns nothing for
        /// them.
        /// </summary>
        private static void AddForms(List<RemoteTreeNode> menuItems, string parentId, IEnumerable<Form> forms)
        {
            menuItems.AddRange(forms.Select(x => new RemoteTreeNode
            {
                Id = x.Id.ToString(),
                Title = x.Name,
                Icon = "icon-autofill",
                ParentId = parentId,
                HasChildren = false
            }));
        }

        public static IEnumerable<RemoteTreeNode> GetDataSourcesTree(string parentId)
        {
            var menuItems = new List<RemoteTreeNode>();
            if (parentId == "-1")
            {
                // The service is resolved from the container on each call. The results are cast to
                // FormDataSource, and any element of another type makes Cast throw
                // InvalidCastException when the list is enumerated.
                var dataSources = UmbracoFormsCompatibility.GetViaVersionCompatiblity(Current.Factory.GetInstance<IDataSourceService>());
                menuItems.AddRange(dataSources.Cast<FormDataSource>().OrderBy(x => x.Name).Select(x => new RemoteTreeNode
                {
                    Id = UmbracoFormsCompatibility.GetId(x).ToString(),
                    Title = UmbracoFormsCompatibility.GetName(x),
                    Icon = "icon-box",
                    ParentId = parentId,
                    HasChildren = false
                }));
            }
            // Any parentId other than "-1" gets an empty list, because data sources have no
            // hierarchy.
            return menuItems;
        }

        public static IEnumerable<RemoteTreeNode> GetPrevalueSourcesTree(string parentId)
        {
            var menuItems = new List<RemoteTreeNode>();
            if (parentId == "-1")
            {
                // This follows the same pattern as the data source tree, with results cast to
                // FieldPreValueSource and ordered by name.
                var preValueSources = UmbracoFormsCompatibility.GetViaVersionCompatiblity(Current.Factory.GetInstance<IPrevalueSourceService>());
                menuItems.AddRange(preValueSources.Cast<FieldPreValueSource>().OrderBy(x => x.Name).Select(x => new RemoteTreeNode
                {
                    Id = UmbracoFormsCompatibility.GetId(x).ToString(),
                    Title = UmbracoFormsCompatibility.GetName(x),
                    Icon = "icon-box",
                    ParentId = parentId,
                    HasChildren = false
                }));
            }
            return menuItems;
        }
    }
}
