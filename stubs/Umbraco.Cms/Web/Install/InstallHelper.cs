// Stand-in for the host CMS: the installer's helper over the request and the database.
using System;
using Umbraco.Core.Configuration;
using Umbraco.Core.Logging;
using Umbraco.Web.Install.Models;

namespace Umbraco.Web.Install
{
    /// <summary>
    /// The installer's helper: it holds what the install steps work with.
    /// </summary>
    public sealed class InstallHelper
    {
        public InstallHelper(IUmbracoContextAccessor umbracoContextAccessor, DatabaseBuilder databaseBuilder, ILogger logger, IGlobalSettings globalSettings)
        {
            DatabaseBuilder = databaseBuilder ?? throw new ArgumentNullException(nameof(databaseBuilder));
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            GlobalSettings = globalSettings ?? throw new ArgumentNullException(nameof(globalSettings));
        }

        internal DatabaseBuilder DatabaseBuilder { get; }

        internal ILogger Logger { get; }

        internal IGlobalSettings GlobalSettings { get; }
    }
}
