/*
 * Base for deploy artifacts that takes the checksum from a checksum-specific JSON serialization of
 * the artifact, and shows the type name plus the Udi in the debugger.
 */
using Newtonsoft.Json;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.Checksums;
using Umbraco.Deploy.Serialization;

namespace Umbraco.Deploy.Artifacts
{
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public abstract class DeployArtifactBase<T> : ArtifactBase<T>
        where T : Umbraco.Core.Udi
    {
        private string _checksumJson;

        protected DeployArtifactBase(T udi, System.Collections.Generic.IEnumerable<ArtifactDependency> dependencies = null)
            : base(udi, dependencies)
        {
        }

        protected virtual string DebuggerDisplay => "{" + GetType().Name + " " + Udi + "}";

        protected override string GetChecksum()
        {
            // Until ChecksumJson has been read, each call serializes the artifact again; once it
            // has, the cached text is hashed instead.
            return ChecksumProvider.Checksum(_checksumJson == null ? ArtifactJsonConvert.SerializeObjectForChecksum(this) : ChecksumJson);
        }

        /// <summary>
        /// Serializes on first read and keeps the string, so property changes made after that do
        /// not alter it.
        /// </summary>
        [ChecksumIgnore, JsonIgnore]
        internal virtual string ChecksumJson => _checksumJson ?? (_checksumJson = ArtifactJsonConvert.SerializeObjectForChecksum(this));

    }
}
