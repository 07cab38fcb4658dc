namespace Umbraco.Deploy.UI.Models
{
    /// <summary>
    /// Target URL and flags shared by deploy requests, and the base of InstantDeployModel.
    /// </summary>
    public class DeployModel
    {
        public string TargetUrl { get; set; }
        public bool EnableLogging { get; set; }

        public bool IsLocal { get; set; }
        public bool IsDeveloper { get; set; }

        public bool DeploySchemaFiles { get; set; }
    }
}
