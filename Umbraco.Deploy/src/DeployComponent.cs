/*
 * Runs the Deploy add-on's start-up work when Umbraco initializes its components. Initialize first
 * checks that this Deploy build fits the running Umbraco version, then applies the Deploy
 * migration plan. It then clears stored Deploy signatures and dependencies if Umbraco has moved to
 * a new minor version, boots the signature service, and subscribes to the OWIN middleware event to
 * add bearer token authentication. All collaborators come in through the constructor and are used
 * only by Initialize; Terminate does nothing.
 */
using System;
using Semver;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Configuration;
using Umbraco.Core.Configuration.UmbracoSettings;
using Umbraco.Core.Logging;
using Umbraco.Core.Migrations;
using Umbraco.Core.Migrations.Upgrade;
using Umbraco.Core.Scoping;
using Umbraco.Core.Services;
using Umbraco.Deploy.Authentication;
using Umbraco.Deploy.Extensions;
using Umbraco.Deploy.Persistence.Migrations;
using Umbraco.Web;

namespace Umbraco.Deploy
{
    public sealed class DeployComponent : IComponent
    {
        /// <summary>
        /// The injected services are kept only so Initialize and its middleware handler can use
        /// them.
        /// </summary>
        private readonly ISignatureService _signatureService;
        private readonly IScopeProvider _scopeProvider;
        private readonly IMigrationBuilder _migrationBuilder;
        private readonly IKeyValueService _keyValueService;
        private readonly ILogger _logger;
        private readonly IUmbracoContextAccessor _accessor;
        private readonly IRuntimeState _runtimeState;
        private readonly IGlobalSettings _globalSettings;
        private readonly ISecuritySection _section;

        /// <summary>
        /// Accepts and ignores the disk entity service, forwarding every other argument to the
        /// constructor below.
        /// </summary>
        [Obsolete("Please use the constructor that doesn't require an instance of IDiskEntityService.  This constructor will be removed in a future version.")]
        public DeployComponent(ISignatureService signatureService, IDiskEntityService diskEntityService, IScopeProvider scopeProvider, IMigrationBuilder migrationBuilder, IKeyValueService keyValueService, ILogger logger, IUmbracoContextAccessor accessor, IRuntimeState runtimeState, IGlobalSettings globalSettings, ISecuritySection section)
            : this(signatureService, scopeProvider, migrationBuilder, keyValueService, logger, accessor, runtimeState, globalSettings, section)
        {
        }

        public DeployComponent(ISignatureService signatureService, IScopeProvider scopeProvider, IMigrationBuilder migrationBuilder, IKeyValueService keyValueService, ILogger logger, IUmbracoContextAccessor accessor, IRuntimeState runtimeState, IGlobalSettings globalSettings, ISecuritySection section)
        {
            _signatureService = signatureService;
            _scopeProvider = scopeProvider;
            _migrationBuilder = migrationBuilder;
            _keyValueService = keyValueService;
            _logger = logger;
            _accessor = accessor;
            _runtimeState = runtimeState;
            _globalSettings = globalSettings;
            _section = section;
        }

        public void Initialize()
        {
            // Validation runs before anything else, so an incompatible install throws
            // InvalidOperationException before any migration or signature work touches the
            // database.
            ValidateVersions(DeployConstants.Version, DeployConstants.MinUmbracoVersion);

            MigrateDatabase(_scopeProvider, _migrationBuilder, _keyValueService, _logger);

            // The checker is given the key-value service and the running Umbraco version. When it
            // reports an upgrade to a new minor version, the stored Deploy signatures and
            // dependencies are removed inside a single scope.
            var checker = new UmbracoUpgradeChecker(_keyValueService);
            UmbracoUpgradeInfo upgradeInfo = checker.GetAndUpdateUmbracoUpgradeInfo(UmbracoVersion.SemanticVersion);
            if (upgradeInfo.HasUpgradedToNewMinor())
            {
                using (var scope = _scopeProvider.CreateScope())
                {
                    _logger.Info<DeployComponent>($"Clearing signatures and dependencies from database following minor Umbraco CMS release (from version: {upgradeInfo.FromVersion.ToSemanticString()}, to version: {upgradeInfo.CurrentVersion.ToSemanticString()}).");

                    scope.Database.ClearDeploySignatures();

                    // Completing the scope lets the clear be committed; disposing a scope that was
                    // not completed rolls its work back, leaving the old signatures in place.
                    scope.Complete();
                }
            }

            // The signature service boots only after any clearing above has finished.
            _signatureService.Boot();

            // The handler adds bearer token authentication to the OWIN pipeline each time Umbraco
            // raises MiddlewareConfigured after this point. It captures this component's fields
            // and is never detached, because Terminate is empty.
            UmbracoDefaultOwinStartup.MiddlewareConfigured += (sender, args) => args.AppBuilder.ConfigureBearerTokenAuthentication(_accessor, _runtimeState, _globalSettings, _section);
        }

        public void Terminate()
        {
        }

        // validate that this Deploy version can run on this Umbraco version
        // as the component scanner does NOT discriminate assembly versions
        internal static void ValidateVersions(SemVersion thisVersion, SemVersion minUmbracoVersion)
        {
            // The running Umbraco version comes from the static UmbracoVersion rather than from a
            // parameter. The checks below use Semantic Versioning precedence, so a prerelease such
            // as 8.5.0-beta ranks below 8.5.0 and fails a minimum of 8.5.0.
            var umbracoVersion = UmbracoVersion.SemanticVersion;
            var umbracoMinVersion = new SemVersion(0, 0, 0);

            // ignore build metadata, ignore casing
            thisVersion = thisVersion.ToLower();
            minUmbracoVersion = minUmbracoVersion.ToLower();
            umbracoVersion = umbracoVersion.ToLower();
            umbracoMinVersion = umbracoMinVersion.ToLower();

            // if Umbraco cannot provide a version, fail
            if (umbracoVersion == null)
                throw new InvalidOperationException($"Deploy {thisVersion} cannot run on Umbraco (version?), because Deploy requires ≥ {minUmbracoVersion}.");

            // if that version is below our min version, fail
            if (umbracoVersion.ComparePrecedenceTo(minUmbracoVersion) < 0)
                throw new InvalidOperationException($"Deploy {thisVersion} cannot run on Umbraco {umbracoVersion}, because Deploy requires ≥ {minUmbracoVersion}.");

            // if that min version is nil, that would mean that Umbraco does not support Deploy
            if (umbracoMinVersion == null)
                throw new InvalidOperationException($"Deploy {thisVersion} cannot run on Umbraco {umbracoVersion}, becase Umbraco does not support Deploy.");

            // if our version is below that min version, fail
            if (thisVersion.ComparePrecedenceTo(umbracoMinVersion) < 0)
                throw new InvalidOperationException($"Deploy {thisVersion} cannot run on Umbraco {umbracoVersion}, because Umbraco requires ≥ {umbracoMinVersion}.");

            // otherwise, we're ok to run
        }

        // migrate the database
        private static void MigrateDatabase(IScopeProvider scopeProvider, IMigrationBuilder migrationBuilder, IKeyValueService keyValueService, ILogger logger)
        {
            // The Upgrader runs the Deploy migration plan and uses the key-value service to record
            // the plan's state, so steps that were already applied are skipped on later boots.
            var upgrader = new Upgrader(new DeployMigrationPlan());
            upgrader.Execute(scopeProvider, migrationBuilder, keyValueService, logger);
        }
    }
}
