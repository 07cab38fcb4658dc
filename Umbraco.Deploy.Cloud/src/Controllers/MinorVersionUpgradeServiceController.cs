/*
 * Exposes an HTTP API for running a minor-version upgrade step by step, passing all step listing
 * and execution to a UmbracoCoreInstallations helper built in the constructor. A caller fetches
 * the step list, posts instructions to run work, and can poll whether the application has an app
 * pool restart flag set. Failures reported by a step become validation-error HTTP responses
 * instead of normal results.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Umbraco.Core.Configuration;
using Umbraco.Core.Logging;
using Umbraco.Core.Migrations.Install;
using Umbraco.Deploy.Cloud.CloudPortal;
using Umbraco.Deploy.Cloud.Installations;
using Umbraco.Deploy.Facade;
using Umbraco.Web;
using Umbraco.Web.Install;
using Umbraco.Web.Install.Models;
using Umbraco.Web.Models;
using Umbraco.Web.Mvc;
using Umbraco.Web.WebApi;

namespace Umbraco.Deploy.Cloud.Controllers
{
    [PluginController("Upgrades")]
    public class MinorVersionUpgradeServiceController : DevOpsServiceController
    {
        private readonly UmbracoCoreInstallations _umbracoCoreInstallations;

        public MinorVersionUpgradeServiceController(ILogger logger, DatabaseBuilder databaseBuilder, InstallStepCollection installStepCollection, IGlobalSettings globalSettings, ICloudPortalService cloudPortalService, IUmbracoContextFacade umbracoContextFacade, IUmbracoContextAccessor umbracoContextAccessor)
            : base(cloudPortalService, umbracoContextFacade)
        {
            // The helper is built for each controller instance from the injected services; the
            // base class receives only the portal service and context facade.
            _umbracoCoreInstallations = new UmbracoCoreInstallations(installStepCollection, databaseBuilder, logger, globalSettings, umbracoContextAccessor);
        }

        public InstallSetup GetUpgradeSteps()
        {
            return _umbracoCoreInstallations.GetUpgradeSteps();
        }

        public bool GetAppPoolRestarting()
        {
            // Blocks on the async HttpContext lookup, then returns true only when application
            // state holds the "AppPoolRestarting" key; the key's value is not read.
            return Request.TryGetHttpContext().Result.Application.AllKeys.Contains("AppPoolRestarting");
        }

        public async Task<InstallProgressResultModel> PostPerformUpgrade(InstallInstructions installModel)
        {
            if (installModel == null)
            {
                throw new ArgumentNullException("installModel");
            }

            UpgradeStepResult result =
                await _umbracoCoreInstallations.PerformInstructedWork(installModel);

            // An exception is checked before a step error, so when both are set only the
            // exception's view, model and message reach the client.
            if (result.Exception != null)
            {
                throw new HttpResponseException(Request.CreateValidationErrorResponse(new
                {
                    view = result.Exception.View,
                    model = result.Exception.ViewModel,
                    message = result.Exception.Message
                }));
            }
            if (result.Error != null)
            {
                throw new HttpResponseException(Request.CreateValidationErrorResponse(new
                {
                    step = result.Error.StepName,
                    view = result.Error.View,
                    message = result.Error.Message
                }));
            }

            // Reached only when neither an exception nor an error was reported.
            return result.Model;
        }
    }
}
