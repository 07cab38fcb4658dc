/*
 * Registers Umbraco Forms entities with the deploy transfer entity service so that forms, form
 * folders, data sources and prevalue sources can be queued for transfer and restored. Registration
 * happens in Initialize, and only when the deploy settings turn on transferring forms as content.
 * Whether forms are stored in the database decides three things: whether folders are registered at
 * all, whether partial restore from root is allowed, and whether each type gets a remote tree.
 * Each registration gets a delegate that reads all items from the matching storage service.
 */
using System;
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Extensions;
using Umbraco.Deploy.Forms.Tree;
using Umbraco.Deploy.Transfer;
using Umbraco.Forms.Core;
using Umbraco.Forms.Core.Data.Storage;
using Umbraco.Forms.Core.Interfaces;
using Umbraco.Forms.Data.Storage;
using Configs = Umbraco.Core.Configuration.Configs;

namespace Umbraco.Deploy.Forms
{
    public class FormsTransferServiceComponent : IComponent
    {
        private readonly Configs _configs;
        private readonly ITransferEntityService _transferEntityService;
        private readonly IFormStorage _formStorage;
        private readonly IDataSourceStorage _dataSourceStorage;
        private readonly IPrevalueSourceStorage _prevalueSourceStorage;

        /// <summary>
        /// Resolves the three storage services through the global service locator and chains to the
        /// full constructor, so both constructors leave the fields in the same state.
        /// </summary>
        [Obsolete("Please use the constructor taking all parameters. This constructor will be removed in a future version.")]
        public FormsTransferServiceComponent(ITransferEntityService transferEntityService, Configs configs) : this(transferEntityService, configs, Current.Factory.GetInstance<IFormStorage>(), Current.Factory.GetInstance<IDataSourceStorage>(), Current.Factory.GetInstance<IPrevalueSourceStorage>())
        {

        }

        public FormsTransferServiceComponent(ITransferEntityService transferEntityService, Configs configs, 
            IFormStorage formStorage, IDataSourceStorage dataSourceStorage, IPrevalueSourceStorage prevalueSourceStorage)
        {
            _transferEntityService = transferEntityService;
            _configs = configs;
            _formStorage = formStorage;
            _dataSourceStorage = dataSourceStorage;
            _prevalueSourceStorage = prevalueSourceStorage;
        }

        public void Initialize()
        {
            // Nothing is registered unless TransferFormsAsContent is set in the deploy settings,
            // and Terminate has nothing to undo either way.
            if (_configs.DeploySettings().TransferFormsAsContent)
            {
                InitializeFormsTransfer();
            }

        }

        public void Terminate()
        {
        }

        private void InitializeFormsTransfer()
        {
            // Read once and reused for every partial-restore-from-root flag and for whether a type
            // gets a remote tree. With forms stored outside the database, all three tree details
            // are null.
            var storeInDb = Umbraco.Forms.Core.Configuration.StoreUmbracoFormsInDb;

            // Forms and folders share the "form" tree, so the two predicates split it by the
            // "folder-" prefix. A route containing "edit/folder-" is not a form, and a node id of
            // "-1" or any id without the prefix counts as a form. The "_entries" node is excluded
            // from partial restore.
            _transferEntityService.RegisterTransferEntityType<Umbraco.Forms.Core.Models.Form>("forms-form", "Forms",
                new DeployRegisteredEntityTypeDetailOptions { SupportsQueueForTransfer = true, SupportsRestore = true, PermittedToRestore = true, SupportsPartialRestore = true, SupportsPartialRestoreFromRoot = storeInDb, ExcludedPartialNodeIds = new List<string> { "_entries" } }, true, "form",
                routePath => !(routePath.Contains("edit/folder-")),
                nodeId => nodeId == "-1" || !nodeId.StartsWith("folder-"),
                null,
                storeInDb ? new DeployRegisteredEntityTypeDetail.RemoteTreeDetail(FormsTreeHelper.GetFormsTree, "folder or form", "externalForms") : null,               
                () => _formStorage.GetAll());

            // Folders are registered only when forms live in the database. Otherwise only forms,
            // data sources and prevalue sources get a registration.
            if (Umbraco.Forms.Core.Configuration.StoreUmbracoFormsInDb)
            {
                // These predicates mirror the form ones: only routes containing "edit/folder-" and
                // node ids starting with "folder-" match here. The id parser strips the prefix and
                // parses the rest as a Guid, so "folder-" followed by a Guid yields that Guid, and
                // any other remainder makes TryParse return false. Descendants can be queued
                // together with a folder.
                _transferEntityService.RegisterTransferEntityType<object>("forms-folder", "Form folders",
                    new DeployRegisteredEntityTypeDetailOptions { SupportsQueueForTransfer = true, SupportsQueueForTransferOfDescendents = true, SupportsRestore = true, PermittedToRestore = true, SupportsPartialRestore = true }, false, "form",
                    routePath => routePath.Contains("edit/folder-"),
                    nodeId => nodeId.StartsWith("folder-"),
                    (string nodeId, out Guid entityId) => Guid.TryParse(nodeId.Substring("folder-".Length), out entityId),
                    null,
                    () => UmbracoFormsCompatibility.GetFolders());

            }

            // Data sources and prevalue sources pass null for the route, node id and id-parse
            // delegates, unlike forms and folders.
            _transferEntityService.RegisterTransferEntityType<FormDataSource>("forms-datasource", "Form datasources",
                new DeployRegisteredEntityTypeDetailOptions { SupportsQueueForTransfer = true, SupportsRestore = true, PermittedToRestore = true, SupportsPartialRestore = true, SupportsPartialRestoreFromRoot = storeInDb }, true, "datasource", null, null, null,
                storeInDb ? new DeployRegisteredEntityTypeDetail.RemoteTreeDetail(FormsTreeHelper.GetDataSourcesTree, "data source", "externalDataSources") : null, 
                () => _dataSourceStorage.GetAll());

            _transferEntityService.RegisterTransferEntityType<IFieldPreValueSource>("forms-prevalue", "Form prevalues",
                new DeployRegisteredEntityTypeDetailOptions { SupportsQueueForTransfer = true, SupportsRestore = true, PermittedToRestore = true, SupportsPartialRestore = true, SupportsPartialRestoreFromRoot = storeInDb }, true, "prevaluesource", null, null, null,
                storeInDb ? new DeployRegisteredEntityTypeDetail.RemoteTreeDetail(FormsTreeHelper.GetPrevalueSourcesTree, "prevalue source", "externalPreValueSources") : null, 
                () => _prevalueSourceStorage.GetAll());
        }
    }
}
