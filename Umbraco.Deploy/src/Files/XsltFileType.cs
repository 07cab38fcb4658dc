/*
 * Reads and writes XSLT files for deployment, addressed by a StringUdi whose entity type must be
 * "xslt" and whose Id names the file. Streams, sizes and content writes are delegated to
 * IFileService, while URLs, full paths and physical adds are delegated to the XSLT file system
 * held by FileSystemProviderManager. Its async members complete their work before returning.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.IO;
using Umbraco.Core.Services;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Files
{
    [FileUdi("xslt")]
    internal class XsltFileType : IFileType
    {
        private readonly FileSystemProviderManager _fsmgr;
        private readonly IFileService _fileService;

        public XsltFileType(FileSystemProviderManager fsmgr, IFileService fileService)
        {
            _fsmgr = fsmgr;
            _fileService = fileService;
        }

        public Stream GetStream(StringUdi udi)
        {
            // The same entity type guard protects every udi-taking member, either here or through
            // GetStream and SetStream, which the other members call.
            if (udi.EntityType != "xslt") throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fileService.GetXsltFileContentStream(udi.Id);
        }

        public Task<Stream> GetStreamAsync(StringUdi udi, CancellationToken token)
        {
            // The read is done synchronously and the token is ignored, so the returned task is
            // already complete.
            return Task.FromResult(GetStream(udi));
        }

        public Stream GetChecksumStream(StringUdi udi)
        {
            var stream = GetStream(udi);
            // A null content stream is passed back unchanged, and a real one is wrapped in
            // CrLfStream before being returned for checksum reading.
            return stream == null ? null : CrLfStream.Wrap(stream);
        }

        public long GetLength(StringUdi udi)
        {
            if (udi.EntityType != "xslt") throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fileService.GetXsltFileSize(udi.Id);
        }

        public void SetStream(StringUdi udi, Stream stream)
        {
            if (udi.EntityType != "xslt") throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            _fileService.SetXsltFileContent(udi.Id, stream);
        }

        public string GetVirtualPath(StringUdi udi)
        {
            if (udi.EntityType != "xslt") throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fsmgr.XsltFileSystem.GetUrl(udi.Id);
        }

        public Task SetStreamAsync(StringUdi udi, Stream stream, CancellationToken token)
        {
            SetStream(udi, stream);
            // SetStream has already stored the content when this runs, and any exception it raised
            // was thrown directly rather than through the task.
            return Async.CompletedTask;
        }

        public bool CanSetPhysical { get { return _fsmgr.XsltFileSystem.CanAddPhysical; } }

        public void Set(StringUdi udi, string path, bool copy = false)
        {
            // The capability test comes first, so when physical adds are unsupported, the udi is
            // never examined.
            if (!CanSetPhysical)
                throw new NotSupportedException();

            if (udi.EntityType != "xslt") throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            _fsmgr.XsltFileSystem.AddFile(udi.Id, path, copy);
        }

        public string GetPhysicalPath(StringUdi udi)
        {
            if (udi.EntityType != "xslt") throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fsmgr.XsltFileSystem.GetFullPath(udi.Id);
        }
    }
}
