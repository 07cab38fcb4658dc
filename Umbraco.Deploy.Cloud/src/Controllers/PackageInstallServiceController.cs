/*
 * Exposes package install steps to remote callers behind DevOpsServiceController's authentication
 * gate, passing the work to an UmbracoCoreInstallations built from the injected services. Callers
 * can list the steps, ask whether the app pool is restarting and post install instructions. A
 * failed step comes back as a validation error response.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using Umbraco.Deploy.Facade;
using Umbraco.Web.Mvc;
using Umbraco.Core.Configuration;
using Umbraco.Core.Logging;
using Umbraco.Core.Migrations.Install;
using Umbraco.Web;
using Umbraco.Web.Install;
using Umbraco.Web.Install.Models;
using Umbraco.Web.Models;
using Umbraco.Web.WebApi;
using Umbraco.Deploy.Cloud.CloudPortal;
using Umbraco.Deploy.Cloud.Installations;


namespace Umbraco.Deploy.Cloud.Controllers
{
    [PluginController("PackageInstalls")]
    public class PackageInstallServiceController : DevOpsServiceController
    {
        private readonly UmbracoCoreInstallations _umbracoCoreInstallations;

        public PackageInstallServiceController(
            InstallStepCollection installStepCollection, 
            DatabaseBuilder databaseBuilder,
            ILogger logger,
            IGlobalSettings globalSettings,
            ICloudPortalService cloudPortalService,
            IUmbracoContextFacade umbracoContextFacade,
            IUmbracoContextAccessor umbracoContextAccessor)
            : base(cloudPortalService, umbracoContextFacade)
        {
            _umbracoCoreInstallations = new UmbracoCoreInstallations(
                installStepCollection,
                databaseBuilder,
                logger,
                globalSettings,
                umbracoContextAccessor
            );
        }

        public InstallSetup GetPackageInstallSteps()
        {
            return _umbracoCoreInstallations.GetPackageInstallSteps();
        }

        public bool GetAppPoolRestarting()
        {
            // True when application state has an AppPoolRestarting key, whatever its value.
            return Request.TryGetHttpContext().Result.Application.AllKeys.Contains("AppPoolRestarting");
        }

        public async Task<InstallProgressResultModel> PostPerformPackageInstall(InstallInstructions installModel)
        {
            // A request without a body reaches here with a null model.
            if (installModel == null) throw new ArgumentNullException("installModel");

            var upgradeStepResult = await _umbracoCoreInstallations.PerformInstructedWork(installModel);

            // Exception is checked before Error, so when a result carries both, only the
            // exception's view, view model and message are reported.
            if (upgradeStepResult.Exception != null)
            {
                throw new HttpResponseException(Request.CreateValidationErrorResponse(new
                {
                    view = upgradeStepResult.Exception.View,
                    viewModel = upgradeStepResult.Exception.ViewModel,
                    message = upgradeStepResult.Exception.Message
                }));
            }
            
            if (upgradeStepResult.Error != null)
            {
                // Throwing HttpResponseException ends the action and sends this validation error
                // response, naming the failed step, instead of a model.
                throw new HttpResponseException(Request.CreateValidationErrorResponse(new
                {
                    step = upgradeStepResult.Error.StepName,
                    view = upgradeStepResult.Error.View,
                    message = upgradeStepResult.Error.Message
                }));
            }

            // Reached only when neither Exception nor Error is set.
            return upgradeStepResult.Model;
        }
    }
}
