/*
 * Resolves where artifacts are stored: a file name from a UDI, and physical or virtual file paths
 * from an artifact.
 */
using Umbraco.Core;
using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.Disk
{
    public interface IArtifactFileSystem
    {
        string GetArtifactFileName(Udi udi);

        string GetArtifactFilePath(IArtifact artifact);
        string GetArtifactVirtualFilePath(IArtifact artifact);
    }
}
