using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Cache;
using Umbraco.Core.Composing;
using Umbraco.Core.Logging;
using Umbraco.Core.Persistence;

[assembly: System.Web.PreApplicationStartMethod(typeof(Umbraco.Deploy.Cloud.Initializing.CloudInitializer), nameof(Umbraco.Deploy.Cloud.Initializing.CloudInitializer.Initialize))]

namespace Umbraco.Deploy.Cloud.Initializing
{
    /// <summary>
    /// Startup hook: creates required folders, then registers callbacks that set the connection
    /// string at runtime boot and the database once runtime essentials exist.
    /// </summary>
    public static class CloudInitializer
    {
        public static void Initialize()
        {
            EnsureDirectories();

            // we need to ensure the connection string, and initialize the database,
            // when the runtime boots - because things may start before we reach the composer,
            // and then ConfigurationManager.ConnectionStrings might not be ready and Umbraco
            // breaks in various ways.

            //Here we check environment variables for ambiguous connections strings and will use that if it exists
            var isAzureSql = Environment.GetEnvironmentVariables().OfType<System.Collections.DictionaryEntry>()
                                .Any(x => x.Key.Equals("SQLAZURECONNSTR_umbracoDbDSN"))
                             || (DeployCloudComposer.IsDebug && ConfigurationManager.AppSettings["Umbraco.Deploy.Debug.IsSqlAzure"] == "true");

            // isAzureSql is computed once and captured by both callbacks. The connection string is
            // ensured at boot, before the database callback runs.
            RuntimeOptions.OnRuntimeBoot(logger => new ConnectionStringInitializer(logger, isAzureSql).EnsureConnectionString());

            // event though we have the runtime essentials we still need to delay to EssentialsSet
            // because other services such as GlobalSettings are not ready yet

            RuntimeOptions.OnRuntimeEssentials((composition, appCaches, typeLoader, databaseFactory)
                => new DatabaseInitializer(databaseFactory, composition.Logger, isAzureSql).EnsureDatabase());
        }

        private static void EnsureDirectories()
        {
            //Normally this folder is supposed to exist!
            var codePath = AppDomain.CurrentDomain.BaseDirectory;
            // App_Code changes normally make ASP.NET recompile and restart the application, which
            // is why notifications are suspended around its creation.
            var appCodePath = Path.Combine(codePath, "App_Code");
            if (Directory.Exists(appCodePath) == false)
            {
                // prevent change notifications as we're modifying a notifiable location here
                using (ChangesMonitor.Suspended())
                {
                    Directory.CreateDirectory(appCodePath);
                }
            }

            //These folders are normally required by Umbraco!
            var appPlugins = Path.Combine(codePath, "App_Plugins");
            // App_Plugins is created without suspending change notifications.
            if (Directory.Exists(appPlugins) == false)
            {
                Directory.CreateDirectory(appPlugins);
            }
        }
    }
}
