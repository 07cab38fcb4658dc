/*
 * Converts Umbraco data types to deploy artifacts and deploys such artifacts back into data types.
 * GetArtifact copies the name, editor alias, database type and parent container into a
 * DataTypeArtifact, and gets the configuration string from the configuration connector registered
 * for the editor alias; both the parent and that connector add dependencies. On deploy,
 * ProcessInit finds the target entity by key and rejects a name clash. The one Process pass then
 * creates or updates the entity, resolves its container, applies the configuration and saves it.
 * Explode and GetRange map the root udi to an open range over every data type, and any other udi
 * to a single data type that only accepts the "this" selector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.PropertyEditors;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Connectors.DataTypeConfigurationConnectors.Services;
using Umbraco.Deploy.Connectors.ServiceConnectors.Services;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Connectors.ServiceConnectors
{
    /// <summary>
    /// Implements a service connector for data types.
    /// </summary>
    [UdiDefinition(Constants.UdiEntityType.DataType, UdiType.GuidUdi)]
    public class DataTypeConnector : ServiceConnectorBase2<DataTypeArtifact, GuidUdi, ArtifactDeployState<DataTypeArtifact, IDataType>>, IUniqueIdentifyingServiceConnector
    {
        private readonly IDataTypeService _dataTypeService;
        private readonly IContainerConnectorHelper _containerHelper;
        private readonly DataTypeConfigurationConnectorCollection _configurationConnectors;
        private readonly PropertyEditorCollection _propertyEditorCollection;

        /// <summary>
        /// Display name given to the open range that the root udi or root id produces.
        /// </summary>
        private const string OpenUdiName = "ALL DATA TYPES";
        /// <summary>
        /// Selectors that an open range accepts; a range over a single data type accepts only
        /// "this".
        /// </summary>
        private static readonly string[] ValidOpenSelectors = new[] { "this-and-descendants", "descendants" };

        /// <summary>
        /// Initializes a new instance of the <see cref="DataTypeConnector"/> class.
        /// </summary>
        public DataTypeConnector(IDataTypeService dataTypeService, IContainerConnectorHelper containerHelper, DataTypeConfigurationConnectorCollection configurationConnectors, PropertyEditorCollection propertyEditorCollection)
        {
            _dataTypeService = dataTypeService;
            _containerHelper = containerHelper;
            _configurationConnectors = configurationConnectors;
            _propertyEditorCollection = propertyEditorCollection;
        }

        /// <inheritdoc />
        public override DataTypeArtifact GetArtifact(object entity, IContextCache contextCache)
        {
            // Any entity that is not an IDataType is rejected with InvalidEntityTypeException.
            var dataType = entity as IDataType;
            if (dataType == null)
                throw new InvalidEntityTypeException($"Unexpected entity type \"{entity.GetType().FullName}\".");

            return GetArtifact(dataType.GetUdi(), dataType, contextCache);
        }

        /// <inheritdoc />
        public override DataTypeArtifact GetArtifact(GuidUdi udi, IContextCache contextCache)
        {
            EnsureType(udi);
            var dataType = _dataTypeService.GetDataType(udi.Guid);
            // A key with no matching data type returns null instead of throwing.
            return dataType == null ? null : GetArtifact(udi, dataType, contextCache);
        }

        private DataTypeArtifact GetArtifact(GuidUdi udi, IDataType dataType, IContextCache contextCache)
        {
            var artifact = new DataTypeArtifact(udi);
            var dependencies = new ArtifactDependencyCollection();

            artifact.Name = dataType.Name;
            artifact.EditorAlias = dataType.Editor.Alias;
            artifact.DatabaseType = dataType.DatabaseType;

            // A parent id of zero or below, such as the root, leaves Parent null, so no container
            // dependency is recorded.
            if (dataType.ParentId > 0)
            {
                var container = _containerHelper.GetContainer(Constants.UdiEntityType.DataTypeContainer, dataType.ParentId);
                if (container == null)
                    throw new EnvironmentException($"Could not find parent with id {dataType.ParentId}.");
                artifact.Parent = container.GetUdi();
                // The parent container becomes a dependency of this artifact with mode Exist.
                dependencies.Add(new ArtifactDependency(artifact.Parent, true, ArtifactDependencyMode.Exist));
            }

            // The configuration connector gets the same dependency collection and may add its own
            // entries, so the collection is assigned to the artifact only after this call.
            artifact.Configuration = GetConfiguration(dataType, dependencies, contextCache);
            artifact.Dependencies = dependencies;

            return artifact;
        }

        #region Pass 1

        /// <summary>
        /// Deployment has one pass, numbered 0; Process passes this array to GetNextPass to work
        /// out the following pass.
        /// </summary>
        private static readonly int[] ProcessPasses = new[] { 0 };

        /// <inheritdoc />
        public override ArtifactDeployState<DataTypeArtifact, IDataType> ProcessInit(DataTypeArtifact art, IDeployContext context)
        {
            // A null result means Process will create a new data type with the artifact's key.
            var dataType = _dataTypeService.GetDataType(art.Key);

            if (dataType == null)
            {
                // The name check runs only when the key is not found. Example: an artifact named
                // "Tags" with key A, deployed where "Tags" already exists under key B, throws a
                // collision rather than creating a second "Tags".
                if (_dataTypeService.GetDataType(art.Name) is IDataType conflict && conflict.GetUdi() != art.Udi)
                    throw new ArtifactCollisionException(art, art.Name, "{DataType " + conflict.GetUdi()?.ToString() + "}");
            }

            return ArtifactDeployState.Create(art, dataType, this, ProcessPasses[0]);
        }

        /// <inheritdoc />
        public override void Process(ArtifactDeployState<DataTypeArtifact, IDataType> state, IDeployContext context, int pass)
        {
            var contextCache = new DeployContextCache(context);

            state.NextPass = GetNextPass(ProcessPasses, pass);

            var dataType = state.Entity;
            var art = state.Artifact;

            // The editor is looked up by alias among the registered property editors; an unknown
            // alias throws before the entity is created or changed.
            var valueEditor = _propertyEditorCollection[art.EditorAlias];

            if (valueEditor == null)
                throw new InvalidOperationException($"Could not process data type artifact with key '{art.Key}' as an editor with alias '{art.EditorAlias}' is not registered.");

            // create data type
            if (dataType == null)
            {
                // The new entity takes the artifact's key, so later deploys find it through
                // ProcessInit's key lookup and update it.
                state.Entity = dataType = new DataType(valueEditor) { Key = art.Key };
            }
            else
            {
                // An existing data type is updated in place, and its editor is replaced by the one
                // named in the artifact.
                dataType.Editor = valueEditor;
            }

            dataType.DatabaseType = art.DatabaseType;
            dataType.Name = art.Name;

            // resolve parent
            var parentId = Constants.System.Root;
            // An artifact without a parent keeps the default root parent id.
            if (art.Parent != null)
            {
                art.Parent.EnsureType(Constants.UdiEntityType.DataTypeContainer);
                var container = _containerHelper.GetContainer(Constants.UdiEntityType.DataTypeContainer, art.Parent.Guid);
                if (container == null)
                    throw new EnvironmentException($"Could not get container with id {art.Parent.Guid}.");
                parentId = container.Id;
            }

            dataType.ParentId = parentId;

            // This has to come after the editor is assigned, because SetConfiguration picks its
            // connector from dataType.EditorAlias.
            SetConfiguration(dataType, art, contextCache);

            _dataTypeService.Save(dataType);
        }

        #endregion

        /// <inheritdoc />
        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);

            // The root udi expands to the udis of every data type that GetAll returns when given
            // no ids.
            if (range.Udi.IsRoot)
            {
                EnsureSelector(range, ValidOpenSelectors);
                udis.AddRange(_dataTypeService.GetAll(Array.Empty<int>()).Select(x => x.GetUdi()));
                return;
            }

            var guidUdi = (GuidUdi) range.Udi;
            var dataType = _dataTypeService.GetDataType(guidUdi.Guid);
            // A missing data type adds nothing and does not throw, whereas GetRange throws in the
            // same case; the selector is only checked once the data type has been found.
            if (dataType == null) return;

            EnsureSelector(range.Selector, "this");

            udis.Add(dataType.GetUdi());
        }

        /// <inheritdoc />
        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            // The sid must parse as an integer database id; any other text throws
            // ArgumentException.
            if (!int.TryParse(sid, out var id))
                throw new ArgumentException("Invalid identifier.", nameof(sid));

            // The root id yields the open range over all data types, with a udi that has no guid.
            if (id == Constants.System.Root)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(Udi.Create(Constants.UdiEntityType.DataType), OpenUdiName, selector);
            }

            var dataType = _dataTypeService.GetDataType(id);
            if (dataType == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));

            // A found data type yields a range over that one data type, under its own udi.
            return GetRange(dataType, selector);
        }

        /// <inheritdoc />
        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);

            if (udi.IsRoot)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            var dataType = _dataTypeService.GetDataType(udi.Guid);
            if (dataType == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));

            return GetRange(dataType, selector);
        }

        /// <summary>
        /// Shared by both public GetRange overloads: it builds a single data type range named after
        /// the data type.
        /// </summary>
        private static NamedUdiRange GetRange(IDataType e, string selector)
        {
            EnsureSelector(selector, "this");
            return new NamedUdiRange(e.GetUdi(), e.Name, selector);
        }

        #region Compare

        /// <inheritdoc />
        public override bool Compare(DataTypeArtifact art1, DataTypeArtifact art2, ICollection<Difference> differences = null)
        {
            // art1 is taken as the source and art2 as the target, so a null art1 is reported as
            // missing from the source.
            if (art1 == null || art2 == null)
            {
                differences?.Add(new Difference($"Data type does not exist in {(art1 == null ? "source" : "target")} environment."));
                return false;
            }

            // Equal checksums count as a match. When the caller passes no differences collection,
            // only the checksum is compared.
            var eq = art1.Checksum == art2.Checksum;
            if (eq || differences == null)
                return eq;

            if (art1.Name != art2.Name)
                differences.Add(new Difference("Name is different."));
            if (art1.DatabaseType != art2.DatabaseType)
                differences.Add(new Difference("Database type is different."));
            if (art1.EditorAlias != art2.EditorAlias)
                differences.Add(new Difference("Editor alias is different."));
            // Configuration is a string, so this compares the serialized contents.
            if (art1.Configuration != art2.Configuration)
                differences.Add(new Difference("Configuration is different."));

            if (differences.Any())
                return false;

            // Reached when every compared field matches but the checksums differ, so the checksum
            // JSON of both sides is added, when available, to explain the mismatch.
            differences.Add(new Difference("No differences found, but checksums differ."));
            if (string.IsNullOrWhiteSpace(art1.ChecksumJson) || string.IsNullOrWhiteSpace(art2.ChecksumJson))
                return false; // somehow we don't have any checksum json to compare

            differences.Add(new Difference("Source checksum json: " + art1.ChecksumJson));
            differences.Add(new Difference("Target checksum json: " + art2.ChecksumJson));

            return false;
        }

        /// <summary>
        /// The data type name serves as the unique identifier; ProcessInit uses the same name to
        /// detect collisions.
        /// </summary>
        public string GetUniqueIdentifier(IArtifact artifact)
        {
            var dataTypeArtifact = artifact as DataTypeArtifact;
            if (artifact is DataTypeArtifact == false)
                throw new InvalidEntityTypeException($"Unexpected entity type \"{artifact.GetType().FullName}\".");

            return dataTypeArtifact.Name;
        }
        #endregion

        #region Configuration

        // sets the data type configuration (artifact -> entity)
        private void SetConfiguration(IDataType dataType, DataTypeArtifact art, IContextCache contextCache)
        {
            // The connector is selected by the entity's editor alias and turns the artifact's
            // configuration string into the entity's configuration.
            dataType.Configuration = _configurationConnectors[dataType.EditorAlias].FromArtifact(dataType, art.Configuration, contextCache);
        }

        // gets the data type configuration (entity -> artifact)
        private string GetConfiguration(IDataType dataType, ICollection<ArtifactDependency> dependencies, IContextCache contextCache)
        {
            // The connector serializes the entity's configuration to a string and may add the
            // entities it refers to as dependencies.
            return _configurationConnectors[dataType.EditorAlias].ToArtifact(dataType, dependencies, contextCache);
        }

        #endregion
    }
}
