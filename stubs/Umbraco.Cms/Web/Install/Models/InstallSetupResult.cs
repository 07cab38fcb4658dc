// Stand-in for the host CMS: the result of an install step.
using System.Collections.Generic;

namespace Umbraco.Web.Install.Models
{
    /// <summary>
    /// The result of an install step: the data it saves for the steps after it.
    /// </summary>
    public class InstallSetupResult
    {
        public InstallSetupResult(IDictionary<string, object> savedStepData)
        {
            SavedStepData = savedStepData;
        }

        public IDictionary<string, object> SavedStepData { get; }
    }
}
