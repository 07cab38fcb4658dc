using System;
using Umbraco.Core;

namespace Umbraco.Deploy.UI.Models
{
    /// <summary>
    /// One item of an instant deploy: a parsed Udi, display name, culture, descendants flag and
    /// optional release date.
    /// </summary>
    public class DeployItem
    {
        public string Name { get; set; }

        public string Culture { get; set; }

        public Umbraco.Core.Udi Udi { get; set; }

        public bool IncludeDescendants { get; set; }

        public DateTime? ReleaseDate { get; set; }
    }
}
