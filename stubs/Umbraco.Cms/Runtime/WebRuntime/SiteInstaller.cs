// Stand-in for the host CMS: the install step that the runtime runs at boot (the CMS tables, and the administrator
// from the site's install settings).
using System.Configuration;
using Umbraco.Core.Logging;
using Umbraco.Core.Migrations.Install;
using Umbraco.Core.Scoping;
using Umbraco.Core.Services.Implement;

namespace Umbraco.Web.Runtime
{
    /// <summary>
    /// Installs the site: creates the CMS tables that do not exist yet and, when no user is held, creates the
    /// administrator from the appSettings <see cref="UserNameKey"/>, <see cref="UserEmailKey"/> and
    /// <see cref="UserPasswordKey"/>.
    /// </summary>
    public class SiteInstaller
    {
        public const string UserNameKey = "umbracoInstallUserName";
        public const string UserEmailKey = "umbracoInstallUserEmail";
        public const string UserPasswordKey = "umbracoInstallUserPassword";

        /// <summary>
        /// The alias of the user group that the administrator belongs to.
        /// </summary>
        public const string AdminGroupAlias = "admin";

        private readonly IScopeProvider _scopeProvider;
        private readonly UserService _userService;
        private readonly ILogger _logger;

        public SiteInstaller(IScopeProvider scopeProvider, UserService userService, ILogger logger)
        {
            _scopeProvider = scopeProvider;
            _userService = userService;
            _logger = logger;
        }

        public void Install()
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                new DatabaseSchemaCreator(scope.Database, _logger).InitializeDatabaseSchema();
                scope.Complete();
            }

            if (_userService.HasUsers())
                return;

            var settings = ConfigurationManager.AppSettings;
            var username = settings[UserNameKey];
            var password = settings[UserPasswordKey];
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
            {
                _logger.Warn<SiteInstaller>("No user is held and the install settings {UserNameKey} and {UserPasswordKey} are not set: nobody can sign in to the back office.", UserNameKey, UserPasswordKey);
                return;
            }

            _userService.CreateUser(username, username, settings[UserEmailKey], password, AdminGroupAlias);
            _logger.Info<SiteInstaller>("Created the administrator {UserName} from the install settings.", username);
        }
    }
}
