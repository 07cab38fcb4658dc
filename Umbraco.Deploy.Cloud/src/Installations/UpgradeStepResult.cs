using Umbraco.Web.Install;
using Umbraco.Web.Install.Models;

namespace Umbraco.Deploy.Cloud.Installations
{
    /// <summary>
    /// Exactly one property is set: Model for progress or completion, Exception for an
    /// InstallException, Error for any other failure.
    /// </summary>
    internal class UpgradeStepResult
    {
        public InstallProgressResultModel Model { get; set; }  // Allows consumers to check if the step was a success
        public InstallException Exception { get; set; }       // Allow consumers to check if the step failed outside the control of the Umbraco installation steps
        public StepError Error { get; set; }     // To return error view;
    }
}
