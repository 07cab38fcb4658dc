/*
 * Adds a back-office section with alias "deploy", named "Deploy".
 */
using Umbraco.Core.Models.Sections;

namespace Umbraco.Deploy.UI
{
    public class DeploySection : ISection
    {
        public string Alias => "deploy";

        public string Name => "Deploy";
    }
}
