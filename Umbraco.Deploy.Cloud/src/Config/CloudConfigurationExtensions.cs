/*
 * Takes a snapshot of the process environment variables and reports whether two specific keys are
 * present, returning both flags in a ConcordeEnvironmentVariables value.
 */
namespace Umbraco.Deploy.Cloud.Config
{
    using System;
    using System.Collections;
    using System.Linq;
    using Umbraco.Core;
    using Umbraco.Deploy.Cloud.Models;

    internal static class CloudConfigurationExtensions
    {
        public static ConcordeEnvironmentVariables GetEnvironmentVariables()
        {
            var allVars = Environment.GetEnvironmentVariables().OfType<DictionaryEntry>().ToArray();
            // The key's own Equals is an exact, case-sensitive string match, so a key that differs
            // only in case does not count.
            var hasdb = allVars.Any(x => x.Key.Equals("SQLAZURECONNSTR_umbracoDbDSN"));
            var hasNode = allVars.Any(x => x.Key.Equals("APPSETTING_WEBSITE_NODE_DEFAULT_VERSION"));

            return new ConcordeEnvironmentVariables(hasdb, hasNode);
        }
    }
}
