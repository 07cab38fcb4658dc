/*
 * Acts as a file source with no files: reads succeed for any identifier but return nothing.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.Files
{
    public class NullFileSource : IFileSource
    {
        public Stream GetFileStream(Umbraco.Core.StringUdi udi)
        {
            // Returns Stream.Null instead of null, so callers get a valid stream that yields no
            // bytes and needs no null check.
            return Stream.Null;
        }

        public Task<Stream> GetFileStreamAsync(Umbraco.Core.StringUdi udi, CancellationToken token)
        {
            return Task.FromResult(Stream.Null);
        }

        public string GetFileContent(Umbraco.Core.StringUdi udi)
        {
            // Returns an empty string, unlike the null that the local and remote sources return
            // for a null stream.
            return string.Empty;
        }

        public Task<string> GetFileContentAsync(Umbraco.Core.StringUdi udi, CancellationToken token)
        {
            return Task.FromResult(string.Empty);
        }

        public long GetFileLength(Umbraco.Core.StringUdi udi)
        {
            // Returns zero, not the -1 that LocalFileSource uses for a null stream, so the file
            // looks present but empty.
            return 0;
        }

        public Task<long> GetFileLengthAsync(Umbraco.Core.StringUdi udi, CancellationToken token)
        {
            return Task.FromResult(0L);
        }

        public void GetFiles(System.Collections.Generic.IEnumerable<Umbraco.Core.StringUdi> udis, IFileTypeCollection fileTypes)
        {
            throw new System.NotImplementedException();
        }

        public Task GetFilesAsync(System.Collections.Generic.IEnumerable<Umbraco.Core.StringUdi> udis, IFileTypeCollection fileTypes, CancellationToken token)
        {
            throw new System.NotImplementedException();
        }
    }
}
