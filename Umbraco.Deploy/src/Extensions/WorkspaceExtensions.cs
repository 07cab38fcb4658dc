using System;
using Umbraco.Deploy.Configuration;

namespace Umbraco.Deploy.Extensions
{
    public static class WorkspaceExtensions
    {
        /// <summary>
        /// Creates the absolute url of a path on a workspace, e.g. "https://example.org" and
        /// "/umbraco" give "https://example.org/umbraco".
        /// </summary>
        /// <param name="workspace">The workspace.</param>
        /// <param name="path">The path, relative to the root of the site; a leading "~" is ignored.</param>
        public static string CreateWorkspaceUrl(this IWorkspace workspace, string path)
        {
            if (workspace == null) throw new ArgumentNullException(nameof(workspace));

            var url = (workspace.Url ?? string.Empty).TrimEnd('/');
            path = (path ?? string.Empty).TrimStart('~').TrimStart('/');
            return path.Length == 0 ? url + "/" : url + "/" + path;
        }
    }
}
