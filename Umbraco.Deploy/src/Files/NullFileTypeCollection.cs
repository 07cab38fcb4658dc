using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Core;
using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.Files
{
    internal class NullFileTypeCollection : IFileTypeCollection
    {
        private readonly IFileType _fileType  = new NullFileType();


        public IFileType this[string entityType] => _fileType;

        public bool Contains(string entityType) => true;

        /// <summary>
        /// Reads return an empty stream and length zero; there is no virtual or physical path, and
        /// physical set is unsupported.
        /// </summary>
        private class NullFileType : IFileType
        {
            public Stream GetStream(StringUdi udi)
            {
                return Stream.Null;
            }

            public Task<Stream> GetStreamAsync(StringUdi udi, CancellationToken token)
                => Task.FromResult(GetStream(udi));

            public Stream GetChecksumStream(StringUdi udi)
            {
                return Stream.Null;
            }

            public long GetLength(StringUdi udi)
            {
                return 0;
            }

            public void SetStream(StringUdi udi, Stream stream)
            {
                // The incoming stream is still read to its end so the caller's data is consumed
                // even though nothing is kept.
                stream.CopyTo(Stream.Null);
            }

            public string GetVirtualPath(StringUdi udi)
            {
                return null;
            }

            public Task SetStreamAsync(StringUdi udi, Stream stream, CancellationToken token)
            {
                SetStream(udi, stream);
                return Async.CompletedTask;
            }

            public bool CanSetPhysical => false;

            public void Set(StringUdi udi, string path, bool copy = false)
            {
                throw new NotSupportedException();
            }

            public string GetPhysicalPath(StringUdi udi)
            {
                return null;
            }
        }
    }
}
