// Stand-in for the host CMS: the installer's step that downloads a starter kit.
using System;
using System.Threading.Tasks;
using Umbraco.Web.Install.Models;

namespace Umbraco.Web.Install.InstallSteps
{
    /// <summary>
    /// Downloads the starter kit that the instructions name (its package id). The stand-in host reaches no package
    /// repository: with no starter kit named there is nothing to do, and a named one cannot be had.
    /// </summary>
    public class StarterKitDownloadStep : InstallSetupStep<Guid?>
    {
        public StarterKitDownloadStep()
            : base("StarterKitDownload", InstallationType.NewInstall)
        { }

        public override Task<InstallSetupResult> ExecuteAsync(Guid? starterKitId)
        {
            if (starterKitId.HasValue)
                throw new InstallException($"No package repository is reachable: the starter kit {starterKitId} cannot be downloaded.", "starterKit", null);

            return Task.FromResult<InstallSetupResult>(null);
        }

        public override bool RequiresExecution(Guid? starterKitId) => starterKitId.HasValue;
    }
}
