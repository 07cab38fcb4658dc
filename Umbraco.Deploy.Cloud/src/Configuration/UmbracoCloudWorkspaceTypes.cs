/*
 * Workspace type strings, all lowercase, that workspace Type values and the current environment
 * type are compared against.
 */
namespace Umbraco.Deploy.Cloud.Configuration
{
    public class UmbracoCloudWorkspaceTypes
    {
        public static string Local => "local";
        public static string Baseline => "baseline";
        public static string Development => "development";
        public static string Staging => "staging";
        public static string Live => "live";
    }
}
