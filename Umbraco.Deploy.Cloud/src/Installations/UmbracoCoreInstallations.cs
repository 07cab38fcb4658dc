using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Umbraco.Core.Configuration;
using Umbraco.Core.Logging;
using Umbraco.Core.Migrations.Install;
using Umbraco.Web;
using Umbraco.Web.Install;
using Umbraco.Web.Install.Controllers;
using Umbraco.Web.Install.Models;

namespace Umbraco.Deploy.Cloud.Installations
{
    /// <summary>
    /// Runs core install, upgrade and starter-kit steps outside the installer controller, one
    /// executed step per call to PerformInstructedWork.
    /// </summary>
    internal class UmbracoCoreInstallations
    {
        private readonly InstallStepCollection _installStepCollection;
        private readonly ILogger _logger;
        private readonly InstallHelper _installHelper;

        public UmbracoCoreInstallations(InstallStepCollection installStepCollection, DatabaseBuilder databaseBuilder, ILogger logger, IGlobalSettings globalSettings, IUmbracoContextAccessor umbracoContextAccessor)
        {
            _installStepCollection = installStepCollection;
            _logger = logger;
            _installHelper = new InstallHelper(umbracoContextAccessor, databaseBuilder, logger, globalSettings);

        }

        #region Installation Steps

        internal InstallSetup GetUpgradeSteps()
        {
            var steps = new List<InstallSetupStep>();
            var upgradeSteps = _installStepCollection.GetAllSteps()
                .Where(x => x.InstallTypeTarget.HasFlag(InstallationType.Upgrade))
                .ToArray();
            steps.AddRange(upgradeSteps);
            var model = new InstallSetup { Steps = steps };

            // The tracker is seeded with exactly these steps; PerformInstructedWork later works
            // from the tracker, not from the returned model.
            InstallStatusTracker.Initialize(model.InstallId, upgradeSteps);
            return model;
        }

        internal InstallSetup GetPackageInstallSteps()
        {
            var steps = new List<InstallSetupStep>();
            // Selection is by name prefix, so every step whose name starts with "StarterKit" is
            // included.
            var packageInstallSteps = _installStepCollection.GetAllSteps()
                .Where(x => x.Name.StartsWith("StarterKit"))
                .ToArray();
            steps.AddRange(packageInstallSteps);
            var model = new InstallSetup { Steps = steps };

            InstallStatusTracker.Initialize(model.InstallId, packageInstallSteps);
            return model;
        }

        #endregion

        #region StepsInstructions
        internal async Task<UpgradeStepResult> PerformInstructedWork(InstallInstructions installModel)
        {
            // When the in-memory status is empty, it is reloaded from the file persisted for this
            // InstallId.
            var installStatuses = InstallStatusTracker.GetStatus().ToArray();
            if (installStatuses.Any() == false)
                installStatuses = InstallStatusTracker.InitializeFromFile(installModel.InstallId).ToArray();

            // Create a queue of items from the status which are not complete since we only want to process what is not done
            var installQueue = new Queue<InstallTrackingItem>(installStatuses.Where(x => x.IsComplete == false));

            // At most one step executes per call: the method returns after the first step that
            // runs or fails. Steps that need no execution are marked complete and skipped.
            while (installQueue.Count > 0)
            {
                // We need to find the next uncompleted step in the installation list.
                // Note: The action at the end of the likely previous step (e.g. InstallComplete) might have
                // skipped some steps so we need to check for where it got up to before executing it.

                var stepStatus = installQueue.Dequeue();

                // we know that there will be one step since we validated it above
                var step = _installStepCollection.GetAllSteps().Single(x => x.Name == stepStatus.Name);

                JToken instruction = null;
                // Without an instruction the step receives a null model.
                if (installModel.Instructions.Any(x => x.Key == step.Name))
                {
                    instruction = installModel.Instructions[step.Name];
                }

                // StarterKitDownload always runs, even when RequiresExecution says it needn't.
                if (!StepRequiresExecution(step, instruction) && step.Name != "StarterKitDownload")
                {
                    //task is already complete, mark it as such and move on
                    //NOTE: It would be possible that a consumer doesn't set instructions after the initial step execution but still
                    //requires the initial instructions to be passed in with subsequent steps (i.e. it's not self-contained). To resolve this
                    //we could store the full model persisted when the first step is executed and then when the instructions
                    //aren't found in the universal model we just use the information that was persisted from the initial model.
                    //But then again, why would anyone perform subsequent steps if they don't have any instructions to continue?
                    //testing so far shows this not to be a problem.
                    InstallStatusTracker.SetComplete(installModel.InstallId, stepStatus.Name);
                    continue;
                }

                try
                {
                    var result = await ExecuteStepAsync(step, instruction);

                    // result can be null, in which case no step data is passed.
                    InstallStatusTracker.SetComplete(installModel.InstallId, step.Name, result?.SavedStepData);

                    // Looks ahead so the response names the next step to run, marking intervening
                    // steps that need no execution as complete.
                    var nextStep = IterateNextRequiredStep(step, installQueue, installModel.InstallId, installModel);

                    return new UpgradeStepResult
                    {
                        Model = new InstallProgressResultModel(false, step.Name, nextStep, null, null)
                    };
                }
                catch (Exception ex)
                {
                    _logger.Error<InstallApiController>(ex, "An error occurred during installation step {name}", step.Name);

                    // Exceptions thrown synchronously inside a reflected Invoke arrive wrapped in
                    // TargetInvocationException; unwrap to see the real type.
                    if (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;

                    if (ex is InstallException ie)
                    {
                        // net framework converts to object, net standard doesn't anymore
                        return new UpgradeStepResult { Exception = new InstallException(ie.Message, ie.View, ie.ViewModel) };
                    }

                    return new UpgradeStepResult { Error = new StepError(step.Name, "error", ex.Message) };
                }
            }

            // reset the trakcer and delete the file
            InstallStatusTracker.Reset();

            // true marks the whole installation as complete, so no step names are given.
            return new UpgradeStepResult { Model = new InstallProgressResultModel(true, "", "", null, null) };
        }

        /// <summary>
        /// Returns the next step that must run, or an empty string when none remain. Each skipped
        /// step is dequeued, marked complete and recursed past, one call frame per step.
        /// </summary>
        private string IterateNextRequiredStep(
            InstallSetupStep current,
            Queue<InstallTrackingItem> queue, Guid installId,
            InstallInstructions installModel)
        {
            if (queue.Count <= 0)
                return string.Empty;

            var next = queue.Peek();
            // Single throws if a tracked step name is not in the collection.
            var step = _installStepCollection.GetAllSteps().Single(x => x.Name == next.Name);

            // if the current step is a final step then we need to return out since we will assume that step will either
            // redirect or partial post back with a new callback to this controller to continue further processing with
            // a new set of instructions.
            if (current.PerformsAppRestart)
                return step.Name;

            JToken instruction = null;
            if (installModel.Instructions.Any(x => x.Key == step.Name))
            {
                instruction = installModel.Instructions[step.Name];
            }

            if (StepRequiresExecution(step, instruction))
            {
                return step.Name;
            }

            queue.Dequeue();
            InstallStatusTracker.SetComplete(installId, step.Name);
            return IterateNextRequiredStep(step, queue, installId, installModel);
        }
        #endregion

        #region Step Helpers
        /// <summary>
        /// The step's model type is known only at runtime, so RequiresExecution is found on the
        /// closed InstallSetupStep&lt;StepType&gt; and invoked by reflection.
        /// </summary>
        private bool StepRequiresExecution(InstallSetupStep step, JToken instruction)
        {
            var model = instruction?.ToObject(step.StepType);

            var typedStepType = typeof(InstallSetupStep<>).MakeGenericType(step.StepType);
            // Single throws unless exactly one public method has this name.
            var requires = typedStepType.GetMethods().Single(x => x.Name == "RequiresExecution");

            try
            {
                return (bool)requires.Invoke(step, new[] { model }); // boxed, but okay here
            }
            catch (Exception ex)
            {
                _logger.Error<UmbracoCoreInstallations>(ex, "Checking if step requires execution ({name}) failed.", step.Name);
                throw;
            }
        }

        private async Task<InstallSetupResult> ExecuteStepAsync(InstallSetupStep step, JToken instruction)
        {
            if (step.Name == "DatabaseInstall")
                // ExecuteAsync would do nothing and return null
                return new InstallSetupResult(new Dictionary<string, object>()
                {
                    { "upgrade", true}
                });

            var model = instruction?.ToObject(step.StepType);

            var typedStepType = typeof(InstallSetupStep<>).MakeGenericType(step.StepType);

            var execute = typedStepType.GetMethods().Single(x => x.Name == "ExecuteAsync");
            try
            {
                // Invoke returns the step's task as object; cast it back before awaiting.
                var task = (Task<InstallSetupResult>)execute.Invoke(step, new[] { model }); // boxed, but okay here
                return await task;
            }
            catch (Exception ex)
            {
                _logger.Error<InstallApiController>(ex, "Installation step {name} failed.", step.Name);
                throw;
            }
        }

        #endregion
    }
}
