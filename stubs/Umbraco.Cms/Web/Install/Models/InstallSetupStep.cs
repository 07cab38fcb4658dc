// Stand-in for the host CMS: a step of the host's installer.
using System;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace Umbraco.Web.Install.Models
{
    /// <summary>
    /// A step of the installer.
    /// </summary>
    [DataContract(Name = "step", Namespace = "")]
    public abstract class InstallSetupStep
    {
        protected InstallSetupStep(string name, InstallationType installTypeTarget, bool performsAppRestart = false)
        {
            Name = name;
            InstallTypeTarget = installTypeTarget;
            PerformsAppRestart = performsAppRestart;
        }

        [DataMember(Name = "name")]
        public string Name { get; }

        /// <summary>The kinds of installation the step serves.</summary>
        [IgnoreDataMember]
        public InstallationType InstallTypeTarget { get; }

        /// <summary>Whether the step restarts the application once done.</summary>
        [DataMember(Name = "performsAppRestart")]
        public bool PerformsAppRestart { get; }

        /// <summary>The type of the step's instructions model.</summary>
        [IgnoreDataMember]
        public abstract Type StepType { get; }
    }

    /// <summary>
    /// A step of the installer whose instructions are a <typeparamref name="T"/>.
    /// </summary>
    public abstract class InstallSetupStep<T> : InstallSetupStep
    {
        protected InstallSetupStep(string name, InstallationType installTypeTarget, bool performsAppRestart = false)
            : base(name, installTypeTarget, performsAppRestart)
        { }

        public override Type StepType => typeof(T);

        /// <summary>Runs the step.</summary>
        public abstract Task<InstallSetupResult> ExecuteAsync(T model);

        /// <summary>Tells whether the step has work to do for these instructions.</summary>
        public abstract bool RequiresExecution(T model);
    }
}
