/*
 * Flat, settable description of one workspace for the client, including its URLs and whether it is
 * the current one.
 */
namespace Umbraco.Deploy.Configuration.UI
{
    public class WorkspaceInfo
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Url { get; set; }
        public string UmbracoUrl { get; set; }
        public string Git { get; set; }
        public bool Current { get; set; }
        public string DeployUrl { get; set; }
    }
}
