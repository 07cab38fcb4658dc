/*
 * Declares read-only configuration values: a Guid identifier, several strings and a sequence of
 * WorkspaceElement entries.
 */
using System;
using System.Collections.Generic;

namespace Umbraco.Deploy.Configuration
{
    public interface IDeployConfig
    {
        Guid Id { get; }

        string Alias { get; }

        string Name { get; }

        string Color { get; }

        string Type { get; }

        string Url { get; }

        string Upstream { get; }

        /// <summary>
        /// Typed as a string rather than a date, so any parsing is left to whoever reads it.
        /// </summary>
        string TrialExpireDate { get; }

        IEnumerable<WorkspaceElement> Workspaces { get; }
    }
}
