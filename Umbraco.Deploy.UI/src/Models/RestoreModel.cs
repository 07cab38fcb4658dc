namespace Umbraco.Deploy.UI.Models
{
    /// <summary>
    /// Source URL and logging flag shared by restore requests.
    /// </summary>
    public class RestoreModel
    {
        public string SourceUrl { get; set; }

        public bool EnableLogging { get; set; }
    }
}
