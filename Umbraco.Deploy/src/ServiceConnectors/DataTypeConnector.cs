/*
 * Converts data type definitions between the local data type service and deployable artifacts, and
 * writes incoming artifacts back. GetArtifact copies name, editor alias and database type, links
 * the parent container and turns pre-values into a key/value map through the pre-value connector
 * chosen by editor alias, recording dependencies as it goes. ProcessInit looks up the target by
 * key and rejects a name clash with a different identity. Process then creates or updates the
 * definition, resolves its container and saves it with its pre-values. Explode and GetRange turn
 * root or single udis into udi lists or named ranges, and Compare explains checksum mismatches
 * field by field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.PreValueConnectors;

namespace Umbraco.Deploy.ServiceConnectors
{
    [UdiDefinition("data-type", UdiType.GuidUdi)]
    public class DataTypeConnector : ServiceConnectorBase<DataTypeArtifact, GuidUdi, ArtifactDeployState<DataTypeArtifact, IDataTypeDefinition>>, IUniqueIdentifyingServiceConnector
    {
        /// <summary>
        /// Only pass 0 is declared: ProcessInit starts every artifact on it, and Process asks
        /// GetNextPass for whatever follows it in this list.
        /// </summary>
        private static readonly int[] ProcessPasses = {0};
        private readonly IDataTypeService _dataTypeService;
        private readonly ContainerConnectorHelper _containerHelper;
        private readonly PreValueConnectorCollection _preValueConnectors;
        /// <summary>
        /// Display name for the root range; the root only accepts the selectors in
        /// ValidOpenSelectors, while a single data type only accepts "this".
        /// </summary>
        private const string OpenUdiName = "ALL DATA TYPES";
        private static readonly string[] ValidOpenSelectors = { "this-and-descendants", "descendants" };

        public DataTypeConnector(IDataTypeService dataTypeService, ContainerConnectorHelper containerHelper, PreValueConnectorCollection preValueConnectors)
        {
            _dataTypeService = dataTypeService ?? throw new ArgumentNullException(nameof(dataTypeService));
            _containerHelper = containerHelper ?? throw new ArgumentNullException(nameof(containerHelper));
            _preValueConnectors = preValueConnectors ?? throw new ArgumentNullException(nameof(preValueConnectors));
        }

        public override DataTypeArtifact GetArtifact(object o)
        {
            if (!(o is IDataTypeDefinition dataType)) throw new InvalidEntityTypeException($"Unexpected entity type \"{o.GetType().FullName}\".");
            return GetArtifact(dataType.GetUdi(), dataType);
        }

        public override DataTypeArtifact GetArtifact(GuidUdi udi)
        {
            EnsureType(udi);
            var service = _dataTypeService;
            var dataType = service.GetDataTypeDefinitionById(udi.Guid);
            // An unknown guid yields null rather than an exception.
            return dataType == null ? null : GetArtifact(udi, dataType);
        }

        private DataTypeArtifact GetArtifact(GuidUdi udi, IDataTypeDefinition dataType)
        {
            var artifact = new DataTypeArtifact(udi);
            var dependencies = new ArtifactDependencyCollection();
            artifact.Name = dataType.Name;
            artifact.EditorAlias = dataType.PropertyEditorAlias;
            artifact.DatabaseType = dataType.DatabaseType;

            // Only a positive ParentId is treated as a container, so root-level definitions get no
            // Parent and no container dependency.
            if (dataType.ParentId > 0)
            {
                var containerDt = _containerHelper.GetContainer("data-type-container", dataType.ParentId);
                if (containerDt == null)
                    throw new EnvironmentException("Could not find parent with id " + dataType.ParentId + ".");
                artifact.Parent = containerDt.GetUdi();
                // The container is listed as a dependency so the target environment must have it,
                // and Process can later resolve it by guid.
                dependencies.Add(new ArtifactDependency(artifact.Parent, true, ArtifactDependencyMode.Exist));
            }

            var preValuesCollection = _dataTypeService.GetPreValuesCollectionByDataTypeId(dataType.Id);
            var index = 0;
            // Dictionary-based pre-values keep their keys and take the inner string value.
            // Array-based ones get positional keys from the index counter, so [a, b, c] becomes
            // {"0":a, "1":b, "2":c}.
            var preValues = preValuesCollection.IsDictionaryBased
                ? preValuesCollection.PreValuesAsDictionary.ToDictionary(x => x.Key, x => x.Value.Value)
                : preValuesCollection.PreValuesAsArray.ToDictionary(x => (index++).ToString(), x => x.Value);
            var convertedPreValues = _preValueConnectors.Get(dataType.PropertyEditorAlias).ConvertToDeploy(preValues, dependencies);
            // Sorting by key gives the same order whatever order the service returned. The
            // comparison is by string, so keys "0","1","2","10" end up as "0","1","10","2".
            artifact.PreValues = convertedPreValues.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

            artifact.Dependencies = dependencies;

            return artifact;
        }

        public override ArtifactDeployState<DataTypeArtifact, IDataTypeDefinition> ProcessInit(DataTypeArtifact art, IDeployContext context)
        {
            var dataType = _dataTypeService.GetDataTypeDefinitionById(art.Key);
            if (dataType == null)
            {
                // Only reached when the key is unknown on the target: another definition already
                // using this name under a different udi aborts the deployment.
                var found = _dataTypeService.GetDataTypeDefinitionByName(art.Name);
                if (found != null && found.GetUdi() != art.Udi)
                    throw new ArtifactCollisionException(art, art.Name, "{DataType " + found.GetUdi() + "}");
            }

            // A null entity here tells Process to create a new definition.
            return ArtifactDeployState.Create(art, dataType, this, ProcessPasses[0]);
        }

        public override void Process(ArtifactDeployState<DataTypeArtifact, IDataTypeDefinition> state, IDeployContext context, int pass)
        {
            state.NextPass = GetNextPass(ProcessPasses, pass);

            var dataType = state.Entity;
            var art = state.Artifact;

            if (dataType == null)
                state.Entity = dataType = new DataTypeDefinition(art.EditorAlias) { Key = art.Key };
            else
                dataType.PropertyEditorAlias = art.EditorAlias;

            dataType.DatabaseType = art.DatabaseType;
            dataType.Name = art.Name;

            // -1 places the definition at root level, the counterpart of the ParentId > 0 test in
            // GetArtifact.
            var parentId = -1;
            if (art.Parent != null)
            {
                art.Parent.EnsureType("data-type-container");
                // A container missing on the target is an error, so the container must already
                // have been deployed.
                parentId = _containerHelper.GetContainer("data-type-container", art.Parent.Guid)?.Id ?? throw new EnvironmentException("Could not get container with id " + art.Parent.Guid + ".");
            }

            dataType.ParentId = parentId;

            // PropertyEditorAlias was just set from the artifact, so the connector matches the
            // incoming editor.
            var preValueService = _preValueConnectors.Get(dataType.PropertyEditorAlias);
            var convertedArtifactPreValues = preValueService.ConvertToLocalEnvironment(art.PreValues);
            var stateArtifactPreValues = convertedArtifactPreValues.ToDictionary(x => x.Key, x => new PreValue(x.Value));
            // Existing pre-values are loaded so matching entries can keep their stored ids.
            var existingPreValueCollection = _dataTypeService.GetPreValuesCollectionByDataTypeId(state.Entity.Id);
            var existingDtPreValues = existingPreValueCollection.IsDictionaryBased ? existingPreValueCollection.PreValuesAsDictionary.Select(x => x.Value).ToList() : existingPreValueCollection.PreValuesAsArray.ToList();
            // Each incoming pre-value is matched to an existing one by its value text. A match is
            // rebuilt with the existing id and sort order i; for example, an existing {Id 7, "x"}
            // with "x" arriving at position 1 becomes PreValue(7, "x", 1). Unmatched entries keep
            // no id. When the same text arrives twice, FirstOrDefault gives both entries the same
            // existing id.
            for (int i = 0; i < stateArtifactPreValues.Count; i++)
            {
                var preValueKeyValuePair = stateArtifactPreValues.ElementAt(i);
                var preValue = existingDtPreValues.FirstOrDefault(x => x.Value == preValueKeyValuePair.Value.Value);
                if(preValue != null)
                    stateArtifactPreValues[preValueKeyValuePair.Key] = new PreValue(preValue.Id, preValueKeyValuePair.Value.Value, i);
            }
            // The definition and its pre-values are written in one service call.
            _dataTypeService.SaveDataTypeAndPreValues(dataType, stateArtifactPreValues);
        }

        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);
            // The root udi expands to every data type definition. Since data types are not nested,
            // nothing further is walked.
            if (range.Udi.IsRoot)
            {
                EnsureSelector(range, ValidOpenSelectors);
                udis.AddRange(_dataTypeService.GetAllDataTypeDefinitions().Select(e => e.GetUdi()));
                return; // done, cannot have descendants
            }

            var dataType = _dataTypeService.GetDataTypeDefinitionById(((GuidUdi) range.Udi).Guid);
            // An unknown guid adds nothing and raises no error, unlike GetRange.
            if (dataType == null) return;
            EnsureSelector(range.Selector, "this");
            udis.Add(dataType.GetUdi());
        }

        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            if (!int.TryParse(sid, out var id))
                throw new ArgumentException("Invalid identifier.", nameof(sid)); // client would have to take care of it

            // In the integer form, -1 stands for the root and yields the open range named
            // OpenUdiName.
            if (id == -1)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(Udi.Create(Constants.UdiEntityType.DataType), OpenUdiName, selector);
            }

            var dataType = _dataTypeService.GetDataTypeDefinitionById(id);
            if (dataType == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(sid)); // client would have to take care of it

            return GetRange(dataType, selector);
        }


        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);
            if (udi.IsRoot)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            var dataType = _dataTypeService.GetDataTypeDefinitionById(udi.Guid);
            if (dataType == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));

            return GetRange(dataType, selector);
        }

        /// <summary>
        /// Shared by both GetRange overloads for single entities, so each accepts only the "this"
        /// selector and names the range after the data type.
        /// </summary>
        private static NamedUdiRange GetRange(IDataTypeDefinition e, string selector)
        {
            EnsureSelector(selector, "this");
            return new NamedUdiRange(e.GetUdi(), e.Name, selector);
        }

        public override bool Compare(DataTypeArtifact art1, DataTypeArtifact art2, ICollection<Difference> differences = null)
        {
            // comparing two checksums is easy and works but does not say what is different

            if (art1 == null || art2 == null)
            {
                // The message names whichever side is null, checking art1 first; the result is
                // false whether or not a collection was passed.
                differences?.Add(new Difference($"Data type does not exist in {(art1 == null ? "source" : "target")} environment."));
                return false;
            }

            if (art1.Checksum == art2.Checksum)
                return true;
            // Without a collection to fill, differing checksums are enough to report inequality.
            if (differences == null)
                return false;

            if (art1.Name != art2.Name)
                differences.Add(new Difference("Name is different."));
            if (art1.DatabaseType != art2.DatabaseType)
                differences.Add(new Difference("Database type is different."));
            if (art1.EditorAlias != art2.EditorAlias)
                differences.Add(new Difference("Editor alias is different."));

            if (art1.PreValues.Count != art2.PreValues.Count)
                differences.Add(new Difference("Number of PreValues is different."));

            // Only keys present in both maps are compared, so keys found on one side only are
            // caught just by the count check. For example, {"0":a} against {"1":a} passes both
            // checks and ends at the checksum message below.
            if (art1.PreValues.Any(x => art2.PreValues.ContainsKey(x.Key) && art2.PreValues[x.Key] != x.Value))
                differences.Add(new Difference("Some PreValues are different."));

            if (differences.Any()) return false;

            // nothing else to compare, but the checksums differ, so report the checksum sources
            differences.Add(new Difference($"No differences found, but checksums differ."));
            // The "no differences found" note is always added, but the checksum JSON is appended
            // only when both sides have it.
            if (string.IsNullOrWhiteSpace(art1.ChecksumJson) || string.IsNullOrWhiteSpace(art2.ChecksumJson)) return false;
            differences.Add(new Difference($"Source checksum json: {art1.ChecksumJson}"));
            differences.Add(new Difference($"Target checksum json: {art2.ChecksumJson}"));

            return false;
        }

        /// <inheritdoc />
        public string GetUniqueIdentifier(IArtifact artifact)
        {
            if (!(artifact is DataTypeArtifact dataType)) throw new InvalidEntityTypeException($"Unexpected entity type \"{artifact.GetType().FullName}\".");
            // The name is the identifying value, consistent with the name-collision check in
            // ProcessInit.
            return dataType.Name;
        }
    }
}
