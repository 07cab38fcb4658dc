/*
 * Holds the lowercase workspace type names that workspace lists and the current type are compared
 * against with plain equality.
 */
namespace Umbraco.Deploy.UI.Models
{
    public class WorkspaceTypes
    {
        public static string Local => "local";

        public static string Baseline => "baseline";

        public static string Development => "development";

        public static string Staging => "staging";

        public static string Live => "live";
    }
}
