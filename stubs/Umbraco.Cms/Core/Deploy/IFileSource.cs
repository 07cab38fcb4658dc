// Stand-in for the host CMS: the files that artifacts refer to.
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Umbraco.Core.Deploy
{
    /// <summary>
    /// A source of files (local, remote, temporary...) from which files are read during a deploy.
    /// </summary>
    public interface IFileSource
    {
        Stream GetFileStream(StringUdi udi);

        Task<Stream> GetFileStreamAsync(StringUdi udi, CancellationToken token);

        string GetFileContent(StringUdi udi);

        Task<string> GetFileContentAsync(StringUdi udi, CancellationToken token);

        long GetFileLength(StringUdi udi);

        Task<long> GetFileLengthAsync(StringUdi udi, CancellationToken token);

        /// <summary>
        /// Gets files from the source and writes them, through the file types, to the local environment.
        /// </summary>
        void GetFiles(IEnumerable<StringUdi> udis, IFileTypeCollection fileTypes);

        Task GetFilesAsync(IEnumerable<StringUdi> udis, IFileTypeCollection fileTypes, CancellationToken token);
    }

    /// <summary>
    /// A kind of file (stylesheet, script, media file...), read and written by string udi.
    /// </summary>
    public interface IFileType
    {
        Stream GetStream(StringUdi udi);

        Task<Stream> GetStreamAsync(StringUdi udi, CancellationToken token);

        /// <summary>
        /// Gets the stream from which the checksum of the file is computed.
        /// </summary>
        Stream GetChecksumStream(StringUdi udi);

        long GetLength(StringUdi udi);

        void SetStream(StringUdi udi, Stream stream);

        Task SetStreamAsync(StringUdi udi, Stream stream, CancellationToken token);

        /// <summary>
        /// Gets a value indicating whether files can be set from a physical path.
        /// </summary>
        bool CanSetPhysical { get; }

        void Set(StringUdi udi, string physicalPath, bool copy = false);

        string GetPhysicalPath(StringUdi udi);

        string GetVirtualPath(StringUdi udi);
    }

    /// <summary>
    /// The file types, by entity type.
    /// </summary>
    public interface IFileTypeCollection
    {
        IFileType this[string entityType] { get; }

        bool Contains(string entityType);
    }
}
