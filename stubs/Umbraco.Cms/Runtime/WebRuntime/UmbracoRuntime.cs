// Stand-in for the host CMS: the start of the site (composers, container, components, middleware, routes) and its
// end.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Hosting;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using Microsoft.Owin;
using Microsoft.Owin.Builder;
using Owin;
using Umbraco.Core;
using Umbraco.Core.Cache;
using Umbraco.Core.Composing;
using Umbraco.Core.Configuration;
using Umbraco.Core.Dashboards;
using Umbraco.Core.IO;
using Umbraco.Core.Logging;
using Umbraco.Core.Mapping;
using Umbraco.Core.Migrations;
using Umbraco.Core.Models;
using Umbraco.Core.Persistence;
using Umbraco.Core.PropertyEditors;
using Umbraco.Core.PublishedCache;
using Umbraco.Core.Scoping;
using Umbraco.Core.Services;
using Umbraco.Core.Services.Implement;
using Umbraco.Core.Strings;
using Umbraco.Web.Actions;
using Umbraco.Web.Cache;
using Umbraco.Web.Install;
using Umbraco.Web.Install.InstallSteps;
using Umbraco.Web.Install.Models;
using Umbraco.Web.Scheduling;
using Umbraco.Web.Sections;

namespace Umbraco.Web.Runtime
{
    /// <summary>
    /// Boots the site at its runtime level (<see cref="RuntimeState.DetermineLevel"/>): runs the start hooks of
    /// <see cref="RuntimeOptions"/>, finds the composers of the add-on assemblies in bin (and of the host
    /// itself), composes them in order, builds the container, initializes the components, lets them add middleware,
    /// and maps the API controllers.
    /// </summary>
    public class UmbracoRuntime
    {
        /// <summary>
        /// The names of the add-on assemblies that the runtime loads from bin (the deploy add-on and the forms add-on).
        /// </summary>
        public static readonly string[] AddOnAssemblyPatterns = { "Umbraco.Deploy*.dll", "Umbraco.Forms*.dll" };

        private ComponentCollection _components;
        private MainDom _mainDom;

        public UmbracoRuntime()
            : this(RuntimeState.DetermineLevel())
        { }

        public UmbracoRuntime(RuntimeLevel level)
        {
            State = new RuntimeState(level);
        }

        public RuntimeState State { get; }

        public IFactory Factory { get; private set; }

        public TypeLoader TypeLoader { get; private set; }

        /// <summary>
        /// The OWIN pipeline that the host runs on every request; the last step hands the request on.
        /// </summary>
        public Func<IOwinContext, System.Threading.Tasks.Task> Pipeline { get; private set; }

        public HttpConfiguration HttpConfiguration { get; private set; }

        /// <summary>
        /// The surface controllers (MVC) of the site, which <see cref="SurfaceDispatcher"/> routes.
        /// </summary>
        public Type[] SurfaceControllerTypes { get; private set; } = new Type[0];

        /// <summary>
        /// Boots the runtime for the site whose bin folder is <paramref name="binPath"/>.
        /// </summary>
        public void Boot(string binPath, Func<IOwinContext, System.Threading.Tasks.Task> lastStep)
        {
            var logger = new HostLogger();
            try
            {
                Boot(binPath, lastStep, logger);
            }
            catch (Exception exception)
            {
                logger.Error<UmbracoRuntime>(exception, "The boot failed.");
                throw;
            }
        }

        private void Boot(string binPath, Func<IOwinContext, System.Threading.Tasks.Task> lastStep, ILogger logger)
        {
            // the CMS's web assembly: this assembly holds its namespaces, so a type named in it is found here
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => new AssemblyName(e.Name).Name == "Umbraco.Web" ? typeof(UmbracoRuntime).Assembly : null;

            // the start hooks that code run before the boot (a pre-application-start method) added
            var profilingLogger = new ProfilingLogger(logger);
            RuntimeOptions.DoRuntimeBoot(profilingLogger);

            var assemblies = new List<Assembly> { typeof(UmbracoRuntime).Assembly };
            // Only assemblies whose file names match AddOnAssemblyPatterns are scanned for types
            // here, besides this one. Umbraco's type loader instead scans every assembly of the
            // site that it does not exclude, so a composer, controller or editor in any other
            // assembly in bin is never found by this stub.
            assemblies.AddRange(AddOnAssemblyPatterns.SelectMany(x => Directory.GetFiles(binPath, x))
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .Select(x => Assembly.Load(AssemblyName.GetAssemblyName(x))));
            TypeLoader = new TypeLoader(assemblies);

            var configs = new Configs();
            configs.AddCoreConfigs();
            Current.Configs = configs;

            logger.Info<UmbracoRuntime>("Booting at level {Level} with the add-on assemblies {Assemblies}.", State.Level, string.Join(", ", assemblies.Skip(1).Select(x => x.GetName().Name)));

            var appCaches = new AppCaches();
            var sqlCeConnectionString = SqlCeFileConnectionString();
            var databaseFactory = sqlCeConnectionString == null ? new UmbracoDatabaseFactory() : new UmbracoDatabaseFactory(sqlCeConnectionString);
            var scopeProvider = new ScopeProvider(databaseFactory);
            var userService = new UserService(scopeProvider);
            var composition = new Composition(TypeLoader, logger, State, configs);

            // the essentials exist: the start hooks that need them, then the install step (the CMS tables and the
            // administrator)
            RuntimeOptions.DoRuntimeEssentials(composition, appCaches, TypeLoader, databaseFactory);
            new SiteInstaller(scopeProvider, userService, logger).Install();

            RegisterHostServices(composition, logger, profilingLogger, appCaches, configs, databaseFactory, scopeProvider, userService);

            // controllers are created by the container; composers may register them otherwise
            var controllerTypes = TypeLoader.GetTypes<System.Web.Http.Controllers.IHttpController>()
                .Where(UmbracoApiRoutes.IsRoutedController)
                .ToArray();
            foreach (var controllerType in controllerTypes)
                composition.Register(controllerType, Lifetime.Request);
            SurfaceControllerTypes = TypeLoader.GetTypes<Umbraco.Web.Mvc.SurfaceController>().Where(SurfaceDispatcher.IsSurfaceController).ToArray();
            foreach (var controllerType in SurfaceControllerTypes)
                composition.Register(controllerType, Lifetime.Request);

            foreach (var composerType in ComposerSorter.Sort(TypeLoader.GetTypes<IComposer>(), State.Level))
            {
                logger.Debug<UmbracoRuntime>("Composing {ComposerType}.", composerType.FullName);
                var composer = (IComposer) Activator.CreateInstance(composerType, true);
                composer.Compose(composition);
            }

            // every configuration, the add-on's included
            configs.RegisterWith(composition);

            Factory = composition.CreateFactory(new LightInjectContainer());
            Current.Factory = Factory;
            System.Web.Mvc.DependencyResolver.SetResolver(t => Factory.TryGetInstance(t), t => Factory.GetAllInstances(t));

            _components = Factory.GetInstance<ComponentCollection>();
            _components.Initialize();

            var appBuilder = new AppBuilder();
            // the back-office sign-in, then what the add-ons add, then the back-office hubs
            appBuilder.Use(new Func<IOwinContext, Func<System.Threading.Tasks.Task>, System.Threading.Tasks.Task>((context, next) =>
            {
                var security = new Umbraco.Web.Security.WebSecurity(new System.Web.HttpContextWrapper(System.Web.HttpContext.Current), Factory.GetInstance<Umbraco.Core.Services.IUserService>());
                if (security.CurrentUser != null)
                    context.Request.User = Umbraco.Web.Security.WebSecurity.CreatePrincipal(security.CurrentUser);
                return next();
            }));
            UmbracoDefaultOwinStartup.OnMiddlewareConfigured(new OwinMiddlewareConfiguredEventArgs(appBuilder));
            appBuilder.Map("/umbraco/BackOffice/signalr", map => map.RunSignalR(new Microsoft.AspNet.SignalR.HubConfiguration()));
            Pipeline = appBuilder.Build(lastStep);

            HttpConfiguration = new HttpConfiguration();
            UmbracoApiRoutes.MapRoutes(HttpConfiguration, controllerTypes);
            HttpConfiguration.Services.Replace(typeof(IHttpControllerSelector), new UmbracoControllerSelector(HttpConfiguration));
            HttpConfiguration.Services.Replace(typeof(System.Web.Http.Dispatcher.IHttpControllerActivator), new FactoryControllerActivator(Factory));
            HttpConfiguration.Services.Add(typeof(System.Web.Http.ExceptionHandling.IExceptionLogger), new HostExceptionLogger(logger));
            HttpConfiguration.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.LocalOnly;
            HttpConfiguration.EnsureInitialized();

            logger.Info<UmbracoRuntime>("Booted at level {Level} with {ControllerCount} API controllers.", State.Level, controllerTypes.Length);
        }

        /// <summary>
        /// Terminates the components, in reverse order, and disposes of the container.
        /// </summary>
        public void Terminate()
        {
            var logger = Factory?.TryGetInstance<ILogger>();
            _mainDom?.Release();
            _mainDom = null;
            _components?.Terminate();
            _components = null;
            logger?.Debug<UmbracoRuntime>("Disposing of the API configuration.");
            HttpConfiguration?.Dispose();
            try
            {
                logger?.Debug<UmbracoRuntime>("Disposing of the container.");
                (Factory as IDisposable)?.Dispose();
            }
            catch (Exception exception)
            {
                logger?.Error<UmbracoRuntime>(exception, "Disposing of the container failed.");
            }
            logger?.Info<UmbracoRuntime>("Terminated.");
        }

        /// <summary>
        /// The stand-in opens every database with SQLite: when the site's connection string is a SQL CE file (a
        /// local site's database), the connection string that opens that file with SQLite; else null.
        /// </summary>
        private static string SqlCeFileConnectionString()
        {
            var settings = System.Configuration.ConfigurationManager.ConnectionStrings[UmbracoDatabaseFactory.ConnectionStringName];
            if (settings == null || settings.ProviderName != Constants.DatabaseProviders.SqlCe)
                return null;
            var builder = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = settings.ConnectionString };
            if (!builder.TryGetValue("Data Source", out var dataSource) || string.IsNullOrWhiteSpace(dataSource as string))
                return null;
            var dataDirectory = HostingEnvironment.IsHosted
                ? HostingEnvironment.MapPath("~/App_Data")
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data");
            var path = ((string) dataSource).Replace("|DataDirectory|", dataDirectory.TrimEnd('/') + "/").Replace('\\', '/').Replace("//", "/");
            // the journal mode that the database factory sets (else every connection that opens sets it back)
            return $"Data Source={path};Version=3;BinaryGUID=False;Journal Mode=WAL";
        }

        private void RegisterHostServices(Composition composition, ILogger logger, IProfilingLogger profilingLogger, AppCaches appCaches, Configs configs,
            IUmbracoDatabaseFactory databaseFactory, ScopeProvider scopeProvider, UserService userService)
        {
            composition.RegisterInstance(typeof(ILogger), logger);
            composition.RegisterInstance(typeof(IProfilingLogger), profilingLogger);
            composition.RegisterInstance(typeof(Configs), configs);
            composition.RegisterInstance(typeof(IRuntimeState), State);
            composition.RegisterInstance(typeof(TypeLoader), TypeLoader);
            composition.RegisterUnique<IUmbracoContextAccessor, HybridUmbracoContextAccessor>();
            composition.RegisterUnique<IHttpContextAccessor, AspNetHttpContextAccessor>();
            composition.RegisterUnique<IUmbracoContextFactory, UmbracoContextFactory>();
            composition.Components();

            _mainDom = new MainDom(logger);
            composition.RegisterInstance(typeof(IMainDom), _mainDom);
            composition.RegisterInstance(typeof(AppCaches), appCaches);
            composition.RegisterInstance(typeof(IAppPolicyCache), appCaches.RuntimeCache);

            // the database, its scopes and migrations
            composition.RegisterInstance(typeof(IUmbracoDatabaseFactory), databaseFactory);
            composition.RegisterInstance(typeof(ISqlContext), databaseFactory.SqlContext);
            composition.RegisterInstance(typeof(IScopeProvider), scopeProvider);
            composition.RegisterInstance(typeof(IScopeAccessor), scopeProvider);
            composition.RegisterUnique<IMigrationBuilder, MigrationBuilder>();

            // the services
            composition.RegisterInstance(typeof(IUserService), userService);
            composition.RegisterUnique<IKeyValueService, KeyValueService>();
            composition.RegisterUnique<IContentService, ContentService>();
            composition.RegisterUnique<IMediaService, MediaService>();
            composition.RegisterUnique<IMemberService, MemberService>();
            composition.RegisterUnique<IEntityService, EntityService>();
            composition.RegisterUnique<IRelationService, RelationService>();
            composition.RegisterUnique<IDomainService, DomainService>();
            composition.RegisterUnique<IPublicAccessService, PublicAccessService>();
            composition.RegisterUnique<IRedirectUrlService, RedirectUrlService>();
            composition.RegisterUnique<IMemberGroupService, MemberGroupService>();
            composition.RegisterUnique<IContentTypeService, ContentTypeService>();
            composition.RegisterUnique<IMediaTypeService, MediaTypeService>();
            composition.RegisterUnique<IMemberTypeService, MemberTypeService>();
            composition.RegisterUnique<IDataTypeService, DataTypeService>();
            composition.RegisterUnique<IFileService, FileService>();
            composition.RegisterUnique<ILocalizationService, LocalizationService>();
            composition.RegisterUnique<IMacroService, MacroService>();
            composition.RegisterUnique<ILocalizedTextService, LocalizedTextService>();
            composition.RegisterUnique(f => new ServiceContext(
                f.TryGetInstance<IContentService>(),
                f.TryGetInstance<IMediaService>(),
                f.TryGetInstance<IMemberService>(),
                f.TryGetInstance<IContentTypeService>(),
                f.TryGetInstance<IMediaTypeService>(),
                f.TryGetInstance<IMemberTypeService>(),
                f.TryGetInstance<IDataTypeService>(),
                f.TryGetInstance<IFileService>(),
                f.TryGetInstance<IEntityService>(),
                f.TryGetInstance<ILocalizationService>(),
                f.TryGetInstance<IMacroService>(),
                f.TryGetInstance<IRelationService>(),
                f.TryGetInstance<IMemberGroupService>(),
                f.TryGetInstance<IDomainService>(),
                f.TryGetInstance<IPublicAccessService>(),
                f.GetInstance<IUserService>(),
                f.GetInstance<IKeyValueService>(),
                f.TryGetInstance<IRedirectUrlService>(),
                f.TryGetInstance<ILocalizedTextService>()));

            // the published content, read from the content service
            composition.RegisterUnique<IPublishedContentCache>(f => new PublishedContentCache(
                id => f.GetInstance<IContentService>().GetById(id),
                key => f.GetInstance<IContentService>().GetById(key),
                id => id == Constants.System.Root
                    ? f.GetInstance<IContentService>().GetRootContent()
                    : f.GetInstance<IContentService>().GetPagedChildren(id, 0, int.MaxValue, out _)));

            // mapping, files, editors (the CMS's own, and those that the add-ons bring)
            composition.WithCollectionBuilder<MapDefinitionCollectionBuilder>();
            composition.RegisterUnique<UmbracoMapper>();
            composition.RegisterUnique<FileSystems>();
            composition.RegisterUnique<IFileSystems>(f => f.GetInstance<FileSystems>());
            composition.RegisterUnique<IMediaFileSystem, MediaFileSystem>();
            // The URL segment providers are an empty collection in this stub. Umbraco registers
            // its default provider, which builds a segment from the content name, so any code here
            // that asks the collection for a segment gets no answer from a provider.
            composition.RegisterUnique(f => new UrlSegmentProviderCollection(Enumerable.Empty<IUrlSegmentProvider>()));
            composition.RegisterUnique(f => new PropertyEditorCollection(PropertyEditorCollection.CreateCoreEditors()
                .Concat(TypeLoader.GetTypes<DataEditor>().Where(x => x.GetConstructor(Type.EmptyTypes) != null)
                    .Select(x => (IDataEditor) Activator.CreateInstance(x)))));
            composition.RegisterUnique<IDistributedCacheBinder, DistributedCacheBinder>();
            composition.RegisterUnique<Umbraco.Examine.IndexRebuilder>();

            // the installer: its database builder and steps
            composition.RegisterUnique<DatabaseBuilder>();
            // Only three install steps are registered in this stub. Umbraco's installer also has
            // other steps, such as those that check file permissions and configure or upgrade the
            // database.
            composition.RegisterUnique(f => new InstallStepCollection(new InstallSetupStep[]
            {
                new DatabaseInstallStep(f.GetInstance<IScopeProvider>(), logger),
                new SetUmbracoVersionStep(logger),
                new StarterKitDownloadStep()
            }));

            // the back office: actions, sections, dashboards (the host's and those found in the add-ons)
            var actionTypes = TypeLoader.GetTypes<IAction>().ToArray();
            foreach (var actionType in actionTypes)
                composition.Register(actionType, Lifetime.Singleton);
            composition.RegisterUnique(f => new ActionCollection(actionTypes.Select(x => (IAction) f.GetInstance(x)).ToList()));
            composition.WithCollectionBuilder<SectionCollectionBuilder>();
            composition.Dashboards().Add(TypeLoader.GetTypes<IDashboard>());
        }
    }
}
