// Stand-in for the host CMS: the answer of the installer after a step.
using System.Runtime.Serialization;

namespace Umbraco.Web.Install.Models
{
    /// <summary>
    /// The installer's answer after a step: whether all is done, which step completed and which
    /// comes next.
    /// </summary>
    [DataContract(Name = "result", Namespace = "")]
    public class InstallProgressResultModel
    {
        public InstallProgressResultModel(bool processComplete, string stepCompleted, string nextStep, string view = null, object viewModel = null)
        {
            ProcessComplete = processComplete;
            StepCompleted = stepCompleted;
            NextStep = nextStep;
            View = view;
            ViewModel = viewModel;
        }

        [DataMember(Name = "complete")]
        public bool ProcessComplete { get; }

        [DataMember(Name = "stepCompleted")]
        public string StepCompleted { get; }

        [DataMember(Name = "nextStep")]
        public string NextStep { get; }

        [DataMember(Name = "view")]
        public string View { get; }

        [DataMember(Name = "model")]
        public object ViewModel { get; }
    }
}
