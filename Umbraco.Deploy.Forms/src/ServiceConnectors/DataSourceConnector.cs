using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Core.Mapping;
using Umbraco.Core.Persistence;
using Umbraco.Deploy.Connectors.ServiceConnectors;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Forms.Artifacts;
using Umbraco.Forms.Core;
using Umbraco.Forms.Core.Interfaces;
using Umbraco.Forms.Core.Providers;
using Umbraco.Forms.Data.Storage;
using Umbraco.Forms.Core.Services;

namespace Umbraco.Deploy.Forms.ServiceConnectors
{
    /// <summary>
    /// Connector for Umbraco Forms data sources under the "forms-datasource" GUID Udi. Each read
    /// and write goes to the database or to file storage, depending on
    /// Configuration.StoreUmbracoFormsInDb, so both stores must be kept in step when changing a
    /// lookup.
    /// </summary>
    [UdiDefinition("forms-datasource", UdiType.GuidUdi)]
    public class DataSourceConnector : ServiceConnectorBase<DataSourceArtifact, GuidUdi, ArtifactDeployState<DataSourceArtifact, IFormDataSource>>
    {

        private readonly DataSourceCollection _dataSourceCollection;
        private readonly IDataSourceStorage _dataSourceStorage;
        private readonly IDataSourceService _dataSourceService;
        private readonly UmbracoMapper _mapper;
        private readonly ILogger _logger;
        /// <summary>
        /// These are the only selectors accepted for both open (root) and single data source
        /// ranges. Any other selector is rejected by EnsureSelector.
        /// </summary>
        private static readonly string[] ValidOpenSelectors =
        {
            "this",
            "this-and-descendants"
        };
        private const string OpenUdiName = "ALL FORM DATASOURCES";

        /// <summary>
        /// Service Connector for Datasources.
        /// </summary>
        /// <param name="dataSourceCollection">Collection of all dataSourceTypes.</param>
        /// <param name="dataSourceStorage">Storage of new datasources.</param>
        /// <param name="dataSourceService">DataSourceService for version compatibility.</param>
        /// <param name="mapper">UmbracoMapper.</param>
        /// <param name="logger">logger</param>
        public DataSourceConnector(DataSourceCollection dataSourceCollection, IDataSourceStorage dataSourceStorage, IDataSourceService dataSourceService, UmbracoMapper mapper, ILogger logger)
        {
            _dataSourceCollection = dataSourceCollection;
            _dataSourceStorage = dataSourceStorage;
            _dataSourceService = dataSourceService;
            _mapper = mapper;
            _logger = logger;
        }


        /// <summary>
        /// Gets an artifact corresponding to an entity.
        /// </summary>
        /// <param name="o">The entity.</param>
        /// <returns>The artifact corresponding to the entity.</returns>
        /// <remarks>This should also take care of creating dependencies.</remarks>
        /// <exception cref="InvalidEntityTypeException">May be thrown if the entity is not of a valid type for this connector.</exception>
        public override DataSourceArtifact GetArtifact(object o)
        {
            if (!(o is FormDataSource entity))
            {
                _logger.Debug<DataSourceConnector>("Unexpected entity type {fullName}. ", o.GetType().FullName);
                throw new InvalidEntityTypeException($"Unexpected entity type \"{o.GetType().FullName}\".");
            }

            return GetArtifact(entity.GetUdi(), entity);
        }

        /// <summary>
        /// Gets an artifact corresponding to an Udi.
        /// </summary>
        /// <param name="udi">The Udi.</param>
        /// <returns>The artifact corresponding to the Udi.</returns>
        /// <remarks>This should also take care of creating dependencies.</remarks>
        public override DataSourceArtifact GetArtifact(GuidUdi udi)
        {
            EnsureType(udi);

            try
            {
                // The store is chosen per call from the configuration flag. A data source saved in
                // the other store is not seen here.
                FormDataSource dataSource = Umbraco.Forms.Core.Configuration.StoreUmbracoFormsInDb ?
                UmbracoFormsCompatibility.GetViaVersionCompatiblity(_dataSourceService, udi.Guid) :
                _dataSourceStorage.GetDataSource(udi.Guid);

                _logger.Debug<DataSourceConnector>(
                        Umbraco.Forms.Core.Configuration.StoreUmbracoFormsInDb
                        ? "Got FormDataSource artifact with Guid {guid} from DB"
                        : "Got FormDataSource artifact with Guid {guid} from file",
                        udi.Guid);

                return GetArtifact(dataSource.GetUdi(), dataSource);
            }

            catch (Exception e)

            {
                // These three exception types are treated as "not present here", which is the
                // normal case on a target that has not yet received the data source. The caller
                // gets null instead of an error. Every other exception propagates.
                if ((e is NullReferenceException) || (e is FileNotFoundException) || (e is EntityNotFoundException))
                {
                    _logger.Debug<DataSourceConnector>("Cannot find the FormDataSource on disk/db. We are most likely then on the target site - which does not have the file and thus needs to be deployed. Exception type was {exception}", e.GetType());
                    return null;
                }
                throw;
            }
        }



        /// <summary>
        /// Gets an artifact corresponding to a datasource.
        /// </summary>
        /// <param name="udi">The udi.</param>
        /// <param name="dataSource">The datasource.</param>
        /// <returns>The artifact corresponding to the datasource.</returns>
        private DataSourceArtifact GetArtifact(GuidUdi udi, FormDataSource dataSource)
        {
            var dependencies = new ArtifactDependencyCollection();
            // A null data source yields a null artifact, and no dependency collection is attached.
            var art = dataSource == null ? null : Map(udi, dataSource, dependencies);

            if (art != null)
                art.Dependencies = dependencies;

            return art;
        }

        private DataSourceArtifact Map(GuidUdi udi, FormDataSource dataSource, ICollection<ArtifactDependency> dependencies)
        {
            var props = new DataSourceArtifact(udi, null);

            _mapper.Map(dataSource, props);

            return props;
        }

        private IFormDataSource MapArtifactToDatasource(DataSourceArtifact art)
        {
            var dataSource = new FormDataSource();

            _mapper.Map(art, dataSource);

            return dataSource;
        }

        /// <summary>
        /// Finds artifacts inside a range.
        /// </summary>
        /// <param name="range">The range.</param>
        /// <param name="udis">A list of udis.</param>
        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);

            // A root Udi stands for every data source, so the whole store is listed and the
            // per-item lookup below is skipped.
            if (range.Udi.IsRoot) // must be 'open'
            {
                EnsureSelector(range, ValidOpenSelectors);

                if (Umbraco.Forms.Core.Configuration.StoreUmbracoFormsInDb)
                {
                    UmbracoFormsCompatibility.GetViaVersionCompatiblity(_dataSourceService).ToList().ForEach(e =>
                    {
                        _logger.Debug<DataSourceConnector>("Fetching from DB the datasource {datasource}", e.GetUdi());
                        udis.Add(e.GetUdi());
                    });
                    return;
                }

                _dataSourceStorage.GetAllDataSources().ToList().ForEach(e =>
                {
                    _logger.Debug<DataSourceConnector>("Fetching from file the datasource {datasource}", e.GetUdi());
                    udis.Add(e.GetUdi());
                });
                return;

            }

            var datasourceGuid = ((GuidUdi)range.Udi).Guid;
            FormDataSource formDataSource;

            if (Umbraco.Forms.Core.Configuration.StoreUmbracoFormsInDb)
            {
                _logger.Debug<DataSourceConnector>("Fetching from DB the datasource {datasource}", datasourceGuid);
                formDataSource = UmbracoFormsCompatibility.GetViaVersionCompatiblity(_dataSourceService, datasourceGuid);
            }
            else
            {
                _logger.Debug<DataSourceConnector>("Fetching from file the datasource {datasource}", datasourceGuid);
                formDataSource = _dataSourceStorage.GetDataSource(datasourceGuid);
            }

            if (formDataSource == null) return;

            // The selector is only checked once the data source is found. A missing data source
            // adds nothing to udis and raises no selector error.
            EnsureSelector(range.Selector, ValidOpenSelectors);
            udis.Add(formDataSource.GetUdi());
        }

        /// <summary>
        /// Gets an Udi and a display text for a string entity type and an integer identifier.
        /// </summary>
        /// <param name="entityType">The string entity type.</param>
        /// <param name="sid">The integer identifier.</param>
        /// <param name="selector">A selector to look for lists and other artifacts.</param>
        /// <returns>The Udi and display text corresponding to the integer identifier.</returns>
        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            // Parse failure leaves id at 0, so only the literal "-1" selects the root. For
            // example, "-1" gives the open range, while a GUID string gives id 0 and moves on to
            // Guid.TryParse.
            int.TryParse(sid, out int id);

            if (id == -1) // pretend that -1 means Root
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(Udi.Create("forms-datasource"), OpenUdiName, selector);
            }

            if (!Guid.TryParse(sid, out Guid guid))
            {
                _logger.Debug<DataSourceConnector>("Umbraco Forms DataSource Invalid identifier {identifier}", nameof(sid));
                throw new ArgumentException("Invalid identifier.", nameof(sid));
            }

            FormDataSource dataSource = Umbraco.Forms.Core.Configuration.StoreUmbracoFormsInDb ?
                UmbracoFormsCompatibility.GetViaVersionCompatiblity(_dataSourceService, guid) :
                _dataSourceStorage.GetDataSource(guid);

            if (dataSource == null)
            {
                _logger.Debug<DataSourceConnector>("Could not find an Umbraco Forms DataSource with the specified identifier {identifier}", nameof(sid));
                throw new ArgumentException("Could not find an Umbraco Forms DataSource with the specified identifier.", nameof(sid));
            }

            return GetRange(dataSource, selector);
        }

        /// <summary>
        /// Finds the Umbraco Forms DataSource corresponding to another entity's Udi and returns an NamedUdiRange for it.
        /// </summary>
        /// <param name="udi">The Udi.</param>
        /// <param name="selector">A selector to look for lists and other artifacts.</param>
        /// <returns>The Udi range.</returns>
        /// <exception cref="ArgumentException"><paramref name="udi"/> is not a valid GuidUdi for a Umbraco Forms DataSource.</exception>
        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);

            if (udi.IsRoot)
            {
                // root = everything! cannot really be used with special selectors e.g. ?lists=xxx
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            var dataSource = Umbraco.Forms.Core.Configuration.StoreUmbracoFormsInDb ?
                UmbracoFormsCompatibility.GetViaVersionCompatiblity(_dataSourceService, udi.Guid) :
                _dataSourceStorage.GetDataSource(udi.Guid);

            if (dataSource == null)
            {
                _logger.Debug<DataSourceConnector>("Could not find an Umbraco Forms DataSource with the specified identifier {identifier}", nameof(udi));
                throw new ArgumentException("Could not find an Umbraco Forms DataSource with the specified identifier.", nameof(udi));
            }

            return GetRange(dataSource, selector);
        }

        private static NamedUdiRange GetRange(IFormDataSource e, string selector)
            => new NamedUdiRange(e.GetUdi(), UmbracoFormsCompatibility.GetName(e), selector);

        /// <summary>
        /// Handles the process initialization for artifacts.
        /// </summary>
        /// <param name="art">The artifact.</param>
        /// <param name="context">The context.</param>
        /// <returns>The state.</returns>
        public override ArtifactDeployState<DataSourceArtifact, IFormDataSource> ProcessInit(DataSourceArtifact art, IDeployContext context)
        {
            EnsureType(art.Udi);

            var ds = MapArtifactToDatasource(art);
            return ArtifactDeployState.Create(art, ds, this);
        }

        /// <summary>
        /// Processes an Umbraco Forms datasource artifact.
        /// </summary>
        /// <param name="state">The state.</param>
        /// <param name="context">The deployment context.</param>
        /// <param name="pass">The index of the current artifact pass.</param>
        public override void Process(ArtifactDeployState<DataSourceArtifact, IFormDataSource> state, IDeployContext context, int pass)
        {
            if (pass == 0)
            {
                _logger.Debug<DataSourceConnector>("Umbraco Forms DataSource Pass 0");
                Pass0(state, context);
                // Data sources are written in a single pass. NextPass = -1 ends processing after
                // pass 0.
                state.NextPass = -1;
            }
            else
            {
                _logger.Debug<DataSourceConnector>("Umbraco Forms DataSource Pass -1 -> Done & Finished");
                state.NextPass = -1;
            }
        }

        private void Pass0(ArtifactDeployState<DataSourceArtifact, IFormDataSource> state, IDeployContext context)
        {
            // The provider type is checked before anything is written. When the target has no
            // matching DataSourceCollection entry, the deploy of this item stops with nothing
            // stored.
            Guid providerId = ((FormDataSource)state.Entity).FormDataSourceTypeId;

            if (!_dataSourceCollection.Any(x => x.Id.Equals(providerId)))
            {
                _logger.Debug<DataSourceConnector>("Target site does not contain a DataSource Type Provider with the GUID: {providerId}  Ensure the DLL containing this provider has been deployed to the target.", providerId);
                throw new InvalidOperationException("Target site does not contain a DataSource Type Provider with the GUID:" + providerId + " Ensure the DLL containing this provider has been deployed to the target.");
            }

            Guid dataSourceGuid = UmbracoFormsCompatibility.GetId(state.Entity);

            if (Umbraco.Forms.Core.Configuration.StoreUmbracoFormsInDb)
            {
                // The get serves as an existence probe. If the get or the update throws for any
                // reason, the entity is inserted instead. Insert is therefore the fallback for
                // every failure here, not only for "not found".
                try
                {
                    _logger.Debug<DataSourceConnector>("Umbraco Forms DataSource DB get state.Entity.Id {id}", dataSourceGuid);
                    UmbracoFormsCompatibility.GetViaVersionCompatiblity(_dataSourceService, dataSourceGuid);
                    _logger.Debug<DataSourceConnector>("Umbraco Forms DataSource DB update state.Entity.Id {id}", dataSourceGuid);
                    UmbracoFormsCompatibility.UpdateViaVersionCompatiblity(_dataSourceService, (FormDataSource)state.Entity);
                }
                catch (Exception)
                {
                    _logger.Debug<DataSourceConnector>("Umbraco Forms DataSource DB insert state.Entity.Id {id}", dataSourceGuid);
                    UmbracoFormsCompatibility.InsertViaVersionCompatiblity(_dataSourceService, (FormDataSource)state.Entity);
                }
            }
            else
            {
                _logger.Debug<DataSourceConnector>("Umbraco Forms DataSource File update state.Entity.Id {id}", UmbracoFormsCompatibility.GetId(state.Entity));
                // In file storage, UpdateDataSource is the only write used for both new and
                // existing data sources.
                _dataSourceStorage.UpdateDataSource((FormDataSource)state.Entity);
            }
        }

        public override bool Compare(DataSourceArtifact art1, DataSourceArtifact art2, ICollection<Difference> differences = null)
        {
            var equal = base.Compare(art1, art2, differences);

            // If differences is not set, then we only need a bool indicating if there are differences. Either
            // this is false and base.Compare returns false, or it is true but we don't have to inspect each and
            // every property.
            if (equal || differences == null)
                return equal;

            // UdiName
            if (art1.Name != art2.Name)
                differences.Add(new Difference("DataSource names are different between environments."));

            if (art1.FormDataSourceTypeId != art2.FormDataSourceTypeId)
            {
                differences.Add(new Difference("The DataSource type is different between environments."));
            }

            // Only the number of settings is compared. Two artifacts with equal counts but
            // different setting values add no difference here.
            if (art1.Settings.Count != art2.Settings.Count)
            {
                differences.Add(new Difference("The DataSource contains a different number of settings between environments."));
            }

            return false;
        }

    }
}
