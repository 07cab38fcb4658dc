/*
 * Exposes the configured workspaces as a read-only sequence of IWorkspace entries.
 */
using System.Collections.Generic;

namespace Umbraco.Deploy.Configuration.DeployEnvironmentsConfiguration
{
    public interface IDeployConfig
    {
        IEnumerable<IWorkspace> Workspaces { get; }
    }
}
