/*
 * Describes a file addressed by a string Udi, whose checksum is supplied from outside rather than
 * computed from its properties.
 */
using Newtonsoft.Json;
using Umbraco.Core;
using Umbraco.Deploy.Checksums;

namespace Umbraco.Deploy.Artifacts
{
    public class FileArtifact : DeployArtifactBase<StringUdi>
    {
        public FileArtifact(StringUdi udi)
            : base(udi)
        { }

        protected override string GetChecksum()
        {
            return ChecksumValue;
        }

        public string ChecksumValue { get; set; }

        [ChecksumIgnore, JsonIgnore]
        public string Name => Udi.Id;

        /// <summary>
        /// Returns null so no checksum JSON is built or cached for files; GetChecksum reads
        /// ChecksumValue directly.
        /// </summary>
        [ChecksumIgnore, JsonIgnore]
        internal override string ChecksumJson => null;
    }
}
