/*
 * Describes a language for deployment by ISO code, with default and mandatory flags and the ISO
 * code of its fallback language; Alias simply returns IsoCode.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.Checksums;

namespace Umbraco.Deploy.Artifacts
{
    public class LanguageArtifact : DeployArtifactBase<StringUdi>
    {
        public LanguageArtifact(StringUdi udi, IEnumerable<ArtifactDependency> dependencies = null)
            : base(udi, dependencies)
        { }

        public string IsoCode { get; set; }

        public string Alias => IsoCode;

        public bool IsDefault { get; set; }

        public bool IsMandatory { get; set; }

        public string FallbackLanguageIsoCode { get; set; }
    }
}
