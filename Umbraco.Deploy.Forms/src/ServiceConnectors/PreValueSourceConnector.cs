/*
 * Connects Umbraco Forms prevalue sources to Umbraco Deploy. On the source site, GetArtifact loads
 * a prevalue source from the database or from files, chosen by
 * Configuration.StoreUmbracoFormsInDb, and Map turns it into a PreValueSourceArtifact: integer ids
 * in its settings become udi strings and the referenced items become dependencies. On the target
 * site, ProcessInit maps the artifact back into a FieldPreValueSource, and Pass9 turns the udis
 * back into local ids, rewrites any text file and saves the entity. Explode and the GetRange
 * overloads turn user selections into udis and named ranges. Deployment takes one pass:
 * ProcessInit requests pass 9, and Process runs Pass9 and then sets NextPass to -1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Core.Mapping;
using Umbraco.Core.Models;
using Umbraco.Core.PropertyEditors;
using Umbraco.Core.Services;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Forms.Artifacts;
using Umbraco.Forms.Core;
using Umbraco.Forms.Core.Data;
using Umbraco.Forms.Core.Interfaces;
using Umbraco.Forms.Core.Providers;
using Umbraco.Forms.Core.Services;
using Umbraco.Forms.Data.Storage;

namespace Umbraco.Deploy.Forms.ServiceConnectors
{
    using Configuration = Umbraco.Forms.Core.Configuration;

    /// <summary>
    /// Registers the "forms-prevalue" guid udi entity type; GetRange builds its root udi from this
    /// same string.
    /// </summary>
    [UdiDefinition("forms-prevalue", UdiType.GuidUdi)]
    public class PreValueSourceConnector : Umbraco.Deploy.Connectors.ServiceConnectors.ServiceConnectorBase2<PreValueSourceArtifact, GuidUdi, Umbraco.Core.Deploy.ArtifactDeployState<PreValueSourceArtifact, FieldPreValueSource>>
    {
        /// <summary>
        /// Each lookup below uses either the service (database storage) or the storage (file
        /// storage), decided on every call by Configuration.StoreUmbracoFormsInDb.
        /// </summary>
        private readonly IPrevalueSourceStorage _prevalueSourceStorage;
        private readonly IPrevalueSourceService _prevalueSourceService;
        private readonly IPreValueTextFileStorage _preValueTextFileStorage;
        private readonly UmbracoMapper _mapper;
        private readonly ILogger _logger;
        private readonly IContentTypeService _contentTypeService;
        private readonly IEntityService _entityService;
        private readonly FieldPreValueSourceCollection _fieldPreValueSourceCollection;

        public PreValueSourceConnector(IContentTypeService contentTypeService, IEntityService entityService, FieldPreValueSourceCollection fieldPreValueSourceCollection, IPrevalueSourceStorage prevalueSourceStorage, IPrevalueSourceService prevalueSourceService, IPreValueTextFileStorage preValueTextFileStorage, UmbracoMapper mapper, ILogger logger)
        {
            _prevalueSourceStorage = prevalueSourceStorage;
            _prevalueSourceService = prevalueSourceService;
            _preValueTextFileStorage = preValueTextFileStorage;
            _mapper = mapper;
            _logger = logger;
            _contentTypeService = contentTypeService;
            _entityService = entityService;
            _fieldPreValueSourceCollection = fieldPreValueSourceCollection;
        }

        /// <summary>
        /// Accepts only a FieldPreValueSource. Any other object type is logged and raises
        /// InvalidEntityTypeException. For a valid object, the udi comes from the object itself.
        /// </summary>
        public override Umbraco.Deploy.Forms.Artifacts.PreValueSourceArtifact GetArtifact(object o, Umbraco.Deploy.Core.IContextCache contextCache)
        {
            var preValue = o as FieldPreValueSource;
            if (preValue == null)
            {
                _logger.Debug<PreValueSourceConnector>("Unexpected entity type {fullName}. ", o.GetType().FullName);
                throw new Exceptions.InvalidEntityTypeException("Unexpected entity type \"" + o.GetType().FullName + "\".");
            }

            var udi = preValue.GetUdi();
            return GetArtifact(udi, preValue, contextCache);
        }
        /// <summary>
        /// Loads the source by guid from whichever store is active. A NullReferenceException,
        /// FileNotFoundException or EntityNotFoundException during the load or the mapping is taken
        /// to mean the item is not on this site, so the method returns null rather than failing.
        /// Any other exception is rethrown.
        /// </summary>
        public override PreValueSourceArtifact GetArtifact(GuidUdi udi, Umbraco.Deploy.Core.IContextCache contextCache)
        {
            EnsureType(udi);
            try
            {
                IFieldPreValueSource preValueSource;
                if (Configuration.StoreUmbracoFormsInDb)
                {
                    preValueSource = UmbracoFormsCompatibility.GetViaVersionCompatiblity(_prevalueSourceService, udi.Guid);
                    _logger.Debug<PreValueSourceConnector>("Got FormPrevalueSource artifact with Guid {guid} from DB", udi.Guid);
                }
                else
                {
                    preValueSource = _prevalueSourceStorage.GetPrevalueSource(udi.Guid);
                    _logger.Debug<PreValueSourceConnector>("Got FormPrevalueSource artifact with Guid {guid} from file", udi.Guid);
                }
                // The udi handed to the mapping is taken from the loaded source, not from the udi
                // argument.
                return GetArtifact(preValueSource.GetUdi(), preValueSource, contextCache);
            }
            catch (Exception Ex)
            {
                if (
                    Ex is NullReferenceException ||
                    Ex is FileNotFoundException ||
                    Ex is Umbraco.Core.Persistence.EntityNotFoundException)
                {
                    _logger.Debug<PreValueSourceConnector>("Cannot find the FormPrevalueSource on disk/db.We are most likely then on the target site - which does not have the file nad thus needs to be deployed. Exception type was {exception}", Ex.GetType());
                    return null;
                }
                throw;
            }
            }

        /// <summary>
        /// Creates a new dependency collection for each artifact. Map fills it, and it is then
        /// attached to the artifact. A null source gives a null artifact and no dependencies.
        /// </summary>
        private PreValueSourceArtifact GetArtifact(GuidUdi udi, IFieldPreValueSource preValue, Umbraco.Deploy.Core.IContextCache contextCache)
        {
            var dependencies = new ArtifactDependencyCollection();

            var artifact = preValue == null ? null : Map(udi, preValue, dependencies, contextCache);
            if (artifact != null)
            {
                artifact.Dependencies = dependencies;
            }

            return artifact;
        }

        /// <summary>
        /// Copies the plain fields with UmbracoMapper, then rewrites the settings that point at
        /// site-specific items. Each setting is handled only when its key is present and its value
        /// is not blank.
        /// </summary>
        private PreValueSourceArtifact Map(GuidUdi udi,  IFieldPreValueSource preValue, ICollection<ArtifactDependency> dependencies, Umbraco.Deploy.Core.IContextCache contextCache)
        {
            var artifact = new PreValueSourceArtifact(udi);

            _mapper.Map(preValue, artifact);


            // Embeds the entries of the referenced text file in the artifact, so that Pass9 can
            // write the file again on the target. A DirectoryNotFoundException is swallowed, and a
            // null result is ignored; in both cases Values keeps whatever the mapper set.
            if (preValue.Settings.ContainsKey("TextFile") && string.IsNullOrWhiteSpace(preValue.Settings["TextFile"]) == false)
            {
                try
                {
                    var textFilePreValues = _preValueTextFileStorage.GetTextFilePreValues(preValue.Settings["TextFile"]);
                    if (textFilePreValues != null)
                    {
                        artifact.Values = textFilePreValues.Select(x => UmbracoFormsCompatibility.GetPrevalueWithCaption(x)).ToList();
                    }
                }
                catch (DirectoryNotFoundException)
                {
                }
            }

            // The stored value is an integer data type id. Convert.ToInt32 throws on text that is
            // not a number. For example, "42" is resolved to that data type's key and stored as a
            // data type udi string. An id with no matching data type raises ArgumentException.
            if (preValue.Settings.ContainsKey("DataTypeId") && string.IsNullOrWhiteSpace(preValue.Settings["DataTypeId"]) == false)
            {
                var attempt = contextCache.GetEntityKeyById(_entityService, Convert.ToInt32(preValue.Settings["DataTypeId"]), UmbracoObjectTypes.DataType);
                if (attempt)
                {
                    var udiDataType = new GuidUdi(Constants.UdiEntityType.DataType, attempt.Result);
                    artifact.Settings["DataTypeId"] = udiDataType.ToString();
                    // Exist mode records that the data type must be present on the target; it is
                    // not deployed along with this artifact.
                    dependencies.Add(new ArtifactDependency(udiDataType, false, ArtifactDependencyMode.Exist));
                }
                else
                {
                    throw new ArgumentException("Could not resolve DataTypeId of Umbraco Forms PreValue: " + UmbracoFormsCompatibility.GetName(preValue) + ".",
                        preValue.Settings["DataTypeId"]);
                }
            }

            //This is the Content Id used when searching datasource
            if (preValue.Settings.ContainsKey("RootNode") && string.IsNullOrWhiteSpace(preValue.Settings["RootNode"]) == false
                && int.TryParse(preValue.Settings["RootNode"], out var id))
            {
                // Only values that parse as integers are handled; any other text is left
                // unchanged. The id is looked up as a document first and, if that fails, as media.
                var objectType = UmbracoObjectTypes.Document;
                var attempt = contextCache.GetEntityKeyById(_entityService, id, objectType);
                // Falls back to media when no document has this id; the udi is built with the
                // entity type that was found.
                if (!attempt.Success) //Fallback: You can also search Media-picker
                {
                    objectType = UmbracoObjectTypes.Media;
                    attempt = contextCache.GetEntityKeyById(_entityService, id, objectType);
                }
                // If neither lookup finds the id, the setting keeps its integer value, no
                // dependency is added and no error is raised.
                if (attempt)
                {
                    // The udi's entity type follows the object type that matched, which lets Pass9
                    // pick document or media again from the udi.
                    var root = new GuidUdi(Constants.UdiEntityType.FromUmbracoObjectType(objectType), attempt.Result);
                    artifact.Settings["RootNode"] = root.ToString();
                    dependencies.Add(new ArtifactDependency(root, false, ArtifactDependencyMode.Exist));
                }
            }

            // A content type alias can be used on any site, so the setting is left as it is. Only
            // a dependency is added, so the type must exist on the target. An alias that does not
            // resolve is skipped without error.
            if (preValue.Settings.ContainsKey("DocType") && string.IsNullOrWhiteSpace(preValue.Settings["DocType"]) == false)
            {
                var contentType = contextCache.GetContentTypeByAlias(_contentTypeService, preValue.Settings["DocType"]);
                if (contentType != null)
                {
                    var udiDocType = contentType.GetUdi();
                    dependencies.Add(new ArtifactDependency(udiDocType, false, ArtifactDependencyMode.Exist));
                }
            }
            return artifact;
        }

        /// <summary>
        /// The reverse of the mapping above. Settings still hold udi strings at this point; Pass9
        /// converts them back to local ids.
        /// </summary>
        private FieldPreValueSource MapArtifactToPreValue(PreValueSourceArtifact art)
        {
            var preValue = new FieldPreValueSource();

            _mapper.Map(art, preValue);
            return preValue;
        }

        /// <summary>
        /// A root udi expands to every prevalue source in the active store, and its selector must
        /// be This or ThisAndDescendants. A non-root udi adds only its own udi. If that source is
        /// not found, the method returns before the selector is checked.
        /// </summary>
        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);
            if (range.Udi.IsRoot)
            {
                EnsureSelector(range, ValidOpenSelectors);

                if (Configuration.StoreUmbracoFormsInDb)
                {
                    UmbracoFormsCompatibility.GetViaVersionCompatiblity(_prevalueSourceService)
                        .ToList()
                        .ForEach(e =>
                        {
                            _logger.Debug<PreValueSourceConnector>("Fetching from DB the prevaluesource {prevaluesource}", e.GetUdi());
                            udis.Add(e.GetUdi());
                        });
                }
                else
                {
                    _prevalueSourceStorage.GetAllPrevalueSources()
                        .ToList()
                        .ForEach(e =>
                        {
                            _logger.Debug<PreValueSourceConnector>("Fetching from file the prevaluesource {prevaluesource}", e.GetUdi());
                            udis.Add(e.GetUdi());
                        });
                }
                return;
            }

            // The cast relies on the range udi being a GuidUdi, which holds for this connector's
            // "forms-prevalue" type.
            var guid = ((GuidUdi)range.Udi).Guid;

            IFieldPreValueSource preValue;

            if (Configuration.StoreUmbracoFormsInDb)
            {
                _logger.Debug<PreValueSourceConnector>("Fetching from DB the prevaluesource {prevaluesource}", guid);
                preValue = UmbracoFormsCompatibility.GetViaVersionCompatiblity(_prevalueSourceService, guid);
            }
            else
            {
                _logger.Debug<PreValueSourceConnector>("Fetching from file the prevaluesource {prevaluesource}", guid);
                preValue = _prevalueSourceStorage.GetPrevalueSource(guid);
            }

            if (preValue == null)
                return;
            EnsureSelector(range.Selector, ValidOpenSelectors);

            udis.Add(preValue.GetUdi());
        }
        /// <summary>
        /// These are the only selectors accepted, for the root as well as for single items.
        /// </summary>
        private static readonly string[] ValidOpenSelectors = new[] { Constants.DeploySelector.This, Constants.DeploySelector.ThisAndDescendants };

        /// <summary>
        /// Builds a range from a string id. When int.TryParse fails, num is 0, so only the exact
        /// value "-1" selects the root range "ALL FORM PREVALUES". Any other sid must parse as a
        /// Guid and must name an existing source; otherwise ArgumentException is thrown.
        /// </summary>
        public override Umbraco.Core.NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            int.TryParse(sid, out var num);
            if (num == -1)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(Umbraco.Core.Udi.Create("forms-prevalue"), OpenUdiName, selector);
            }

            var artifactGuid = Guid.Empty;
            var isValid = Guid.TryParse(sid, out artifactGuid);

            if (isValid == false)
            {
                _logger.Debug<PreValueSourceConnector>("Umbraco Forms PrevalueSource Invalid identifier {identifier}", "sid");
                throw new ArgumentException("Invalid identifier.", "sid");
            }

            var preValue = Configuration.StoreUmbracoFormsInDb
                ? UmbracoFormsCompatibility.GetViaVersionCompatiblity(_prevalueSourceService, artifactGuid)
                : _prevalueSourceStorage.GetPrevalueSource(artifactGuid);
            if (preValue == null)
            {
                _logger.Debug<PreValueSourceConnector>("Could not find an Umbraco Forms PreValue Source with the specified identifier {identifier}", "sid");
                throw new ArgumentException("Could not find an Umbraco Forms PreValue Source with the specified identifier.", "sid");
            }

            return GetRange(preValue, selector);
        }

        /// <summary>
        /// A root udi gives the open range, once its selector passes the check. Any other udi must
        /// resolve to a stored source, and the range is then named after that source.
        /// </summary>
        public override Umbraco.Core.NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);
            if (udi.IsRoot)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            var preValue = Configuration.StoreUmbracoFormsInDb
                ? UmbracoFormsCompatibility.GetViaVersionCompatiblity(_prevalueSourceService, udi.Guid)
                : _prevalueSourceStorage.GetPrevalueSource(udi.Guid);

            if (preValue == null)
            {
                _logger.Debug<PreValueSourceConnector>("Could not find an Umbraco Forms PreValue Source with the specified identifier {identifier}", "udi");
                throw new ArgumentException("Could not find an Umbraco Forms PreValue Source with the specified identifier.", "udi");
            }

            return GetRange(preValue, selector);
        }

        /// <summary>
        /// Named with the source's display name, which is read through the compatibility helper.
        /// </summary>
        private static NamedUdiRange GetRange(IFieldPreValueSource prevalue, string selector)
        {
            return new NamedUdiRange(prevalue.GetUdi(), UmbracoFormsCompatibility.GetName(prevalue), selector);
        }

        /// <summary>
        /// Display name of the root range that covers all prevalue sources.
        /// </summary>
        const string OpenUdiName = "ALL FORM PREVALUES";

        /// <summary>
        /// Maps the artifact to a new entity and schedules it for pass 9, the only pass in which
        /// Process does work.
        /// </summary>
        public override ArtifactDeployState<PreValueSourceArtifact, FieldPreValueSource> ProcessInit(PreValueSourceArtifact art, IDeployContext context)
        {
            EnsureType(art.Udi);
            var preValueSource = MapArtifactToPreValue(art);
            return ArtifactDeployState.Create<PreValueSourceArtifact, FieldPreValueSource>(art, preValueSource, this, 9);
        }
        /// <summary>
        /// Every call ends processing by setting NextPass to -1. Passes other than 9 do nothing
        /// else.
        /// </summary>
        public override void Process(ArtifactDeployState<PreValueSourceArtifact, FieldPreValueSource> state, IDeployContext context, int pass)
        {
            if (pass == 9)
            {
                _logger.Debug<PreValueSourceConnector>("Umbraco Forms PrevalueSource Pass 9");
                Pass9(state, context);
                state.NextPass = -1;
            }
            else
            {
                _logger.Debug<PreValueSourceConnector>("Umbraco Forms PrevalueSource Pass -1 -> Done & Finished");
                state.NextPass = -1;
            }
        }

        /// <summary>
        /// Undoes what Map did to the settings, turning udis back into this site's integer ids, and
        /// then saves. The provider check comes first, so nothing is written when the provider type
        /// is missing.
        /// </summary>
        private void Pass9(ArtifactDeployState<PreValueSourceArtifact, FieldPreValueSource> state, IDeployContext context)
        {
            var cache = new Core.DeployContextCache(context);

            var providerId = state.Entity.FieldPreValueSourceTypeId;

            // The source's type provider must already be registered on the target; otherwise the
            // deploy stops with InvalidOperationException.
            if (!_fieldPreValueSourceCollection.Any(x => x.Id.Equals(providerId)))
            {
                _logger.Debug<PreValueSourceConnector>("Target site does not contain a PreValue Type Provider with the GUID: {providerId}  Ensure the DLL containing this provider has been deployed to the target.", providerId);
                throw new InvalidOperationException("Target site does not contain a PreValue Source Type Provider with the GUID:" + providerId.ToString() + " Ensure the DLL containing this provider has been deployed to the target.");
            }

            if (state.Entity.Settings.ContainsKey("DataTypeId") && string.IsNullOrWhiteSpace(state.Entity.Settings["DataTypeId"]) == false)
            {
                // GuidUdi.Parse throws if the value is not a udi string. A data type key that is
                // unknown on this site raises InvalidOperationException.
                var dataTypeUdi = GuidUdi.Parse(state.Entity.Settings["DataTypeId"]);
                var dataTypeEntityId = cache.GetEntityIdByKey(_entityService, dataTypeUdi.Guid, UmbracoObjectTypes.DataType);
                if (dataTypeEntityId)
                {
                    state.Entity.Settings["DataTypeId"] = dataTypeEntityId.Result.ToString();
                }
                else
                {
                    _logger.Debug<PreValueSourceConnector>("Could not resolve Datatype GUID: {dataTypeUdi} on target site.", dataTypeUdi.Guid);
                    throw new InvalidOperationException(string.Format("Could not resolve Datatype GUID: {0} on target site.", dataTypeUdi.Guid));
                }
            }

            //This is the Content Id used when searching datasource
            if (state.Entity.Settings.ContainsKey("RootNode") && string.IsNullOrWhiteSpace(state.Entity.Settings["RootNode"]) == false && GuidUdi.TryParse(state.Entity.Settings["RootNode"], out var udiContent))
            {
                // The object type comes from the udi's entity type, so a media root is looked up
                // as media. When the item is not on this site yet, ReserveId reserves an integer
                // id for its key, and the setting stores that id instead of failing.
                var id = cache.GetEntityIdByKey(_entityService, udiContent.Guid, Constants.UdiEntityType.ToUmbracoObjectType(udiContent.EntityType));
                var result = id ? id.Result : _entityService.ReserveId(udiContent.Guid);
                state.Entity.Settings["RootNode"] = result.ToString();
            }
			
            // Writes the values carried in the artifact back to the named text file before the
            // entity is saved.
            if (state.Entity.Settings.ContainsKey("TextFile") && string.IsNullOrWhiteSpace(state.Entity.Settings["TextFile"]) == false)
            {
                _preValueTextFileStorage.SaveValuesIntoFile(state.Artifact.Values, state.Entity.Settings["TextFile"]);
            }

            var preValueSourceId = UmbracoFormsCompatibility.GetId(state.Entity);

            // Database storage: the lookup works as an existence check before the update. Any
            // exception from the lookup or the update switches to an insert, so a source that is
            // new to this site gets inserted.
            if (Configuration.StoreUmbracoFormsInDb)
            {
                try
                {
                    _logger.Debug<PreValueSourceConnector>("Umbraco Forms Prevaluesource DB get state.Entity.Id {id}", preValueSourceId);
                    UmbracoFormsCompatibility.GetViaVersionCompatiblity(_prevalueSourceService, preValueSourceId);
                    _logger.Debug<PreValueSourceConnector>("Umbraco Forms Prevaluesource DB update state.Entity.Id {id}", preValueSourceId);
                    UmbracoFormsCompatibility.UpdateViaVersionCompatiblity(_prevalueSourceService, state.Entity);
                }
                catch (Exception)
                {
                    _logger.Debug<PreValueSourceConnector>("Umbraco Forms Prevaluesource DB insert state.Entity.Id {id}", preValueSourceId);
                    UmbracoFormsCompatibility.InsertViaVersionCompatiblity(_prevalueSourceService, state.Entity);
                }
            }
            else
            {
                // File storage: the entity is written with UpdatePreValueSource and no existence
                // check first.
                _logger.Debug<PreValueSourceConnector>("Umbraco Forms PreValueSource File update state.Entity.Id {id}", UmbracoFormsCompatibility.GetId(state.Entity));
                _prevalueSourceStorage.UpdatePreValueSource(state.Entity);
            }

        }

        /// <summary>
        /// Returns the base result as it is when the artifacts match or no differences collection
        /// is given. Otherwise it adds readable entries for a different name, a different provider
        /// type or a different number of settings, and returns false. Settings are compared only by
        /// count, so a changed value with the same count adds no entry here.
        /// </summary>
        public override bool Compare(PreValueSourceArtifact art1, PreValueSourceArtifact art2, ICollection<Umbraco.Core.Deploy.Difference> differences = null)
        {
            var baseCompare = base.Compare(art1, art2, differences);
            if (baseCompare || differences == null)
            {
                return baseCompare;
            }

            if (art1.Name != art2.Name)
            {
                differences.Add(new Umbraco.Core.Deploy.Difference("PreValueSource names are different between environments."));
            }

            if (art1.FieldPreValueSourceTypeId != art2.FieldPreValueSourceTypeId)
            {
                differences.Add(new Umbraco.Core.Deploy.Difference("The PreValueSource type is different between environments."));
            }

            if (art1.Settings.Count != art2.Settings.Count)
            {
                differences.Add(new Umbraco.Core.Deploy.Difference("The PreValueSource contains a different number of settings between environments."));
            }

            return false;
        }
    }

}
