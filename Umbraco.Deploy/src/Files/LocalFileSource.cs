/*
 * Reads deployable files from the local site. For each identifier it picks the file type
 * registered for its entity type and asks that type for a stream. Content and length both come
 * from that stream. The async methods wrap the synchronous results in completed tasks, so they
 * block the caller and ignore the cancellation token.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Core;
using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.Files
{
    public class LocalFileSource : IFileSource
    {
        private readonly FileTypeCollection _fileTypes;

        public LocalFileSource(FileTypeCollection fileTypes)
        {
            _fileTypes = fileTypes;
        }

        public Stream GetFileStream(StringUdi udi)
        {
            return _fileTypes[udi.EntityType].GetStream(udi);
        }

        public Task<Stream> GetFileStreamAsync(StringUdi udi, CancellationToken token)
        {
            return Task.FromResult(GetFileStream(udi));
        }

        public string GetFileContent(StringUdi udi)
        {
            using (var stream = GetFileStream(udi))
            {
                // A null stream gives null content, not an empty string; the surrounding using
                // block tolerates null.
                if (stream == null) return null;
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public Task<string> GetFileContentAsync(StringUdi udi, CancellationToken token)
        {
            return Task.FromResult(GetFileContent(udi));
        }

        public long GetFileLength(StringUdi udi)
        {
            using (var stream = GetFileStream(udi))
            {
                // A null stream is reported as length -1, which keeps it distinct from an existing
                // empty file of length 0.
                return stream?.Length ?? -1;
            }
        }

        public Task<long> GetFileLengthAsync(StringUdi udi, CancellationToken token)
        {
            return Task.FromResult(GetFileLength(udi));
        }

        public void GetFiles(System.Collections.Generic.IEnumerable<StringUdi> udis, IFileTypeCollection fileTypes)
        {
            throw new System.NotImplementedException();
        }

        public Task GetFilesAsync(System.Collections.Generic.IEnumerable<StringUdi> udis, IFileTypeCollection fileTypes, CancellationToken token) 
        {
            throw new System.NotImplementedException();
        }
    }
}
