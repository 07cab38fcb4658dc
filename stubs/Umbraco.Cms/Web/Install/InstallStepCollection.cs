// Stand-in for the host CMS: the steps of the host's installer.
using System.Collections.Generic;
using Umbraco.Core.Composing;
using Umbraco.Web.Install.Models;

namespace Umbraco.Web.Install
{
    /// <summary>
    /// The installer's steps, in order.
    /// </summary>
    public class InstallStepCollection : BuilderCollectionBase<InstallSetupStep>
    {
        public InstallStepCollection(IEnumerable<InstallSetupStep> items)
            : base(items)
        { }

        /// <summary>
        /// Gets every step, in order.
        /// </summary>
        public IEnumerable<InstallSetupStep> GetAllSteps() => this;
    }
}
