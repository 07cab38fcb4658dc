/*
 * Decides whether broken dependencies may be ignored for a back-office operation. All three
 * conditions must hold: the IgnoreBrokenDependencies switch is on, the behavior is not None, and
 * the behavior flags include the flag matching the operation. For example, Restore alone allows
 * BackOfficeRestore, while BackOfficeTransfer gives false.
 */
namespace Umbraco.Deploy.Configuration
{
    public static class DeploySettingsExtensions
    {
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so each operation check is paired with its own flag
        /// test. Any other operation yields false.
        /// </summary>
        public static bool CanIgnoreBrokenDependencies(this IDeploySettings deploySettings, DeployOperation deployOperation)
            => deploySettings.IgnoreBrokenDependencies
               && deploySettings.IgnoreBrokenDependenciesBehavior != IgnoreBrokenDependenciesBehavior.None
               && (deployOperation == DeployOperation.BackOfficeRestore && deploySettings.IgnoreBrokenDependenciesBehavior.HasFlag(IgnoreBrokenDependenciesBehavior.Restore)
               || deployOperation == DeployOperation.BackOfficeTransfer && deploySettings.IgnoreBrokenDependenciesBehavior.HasFlag(IgnoreBrokenDependenciesBehavior.Transfer));
    }
}
