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
    /// <summary>
    /// Handles only udis whose entity type is "partial-view"; other types throw
    /// InvalidEntityTypeException.
    /// </summary>
    [FileUdi("partial-view")]
    internal class PartialViewFileType : IFileType
    {
        private readonly IFileSystems _fsmgr;
        private readonly IFileService _fileService;

        public PartialViewFileType(IFileSystems fsmgr, IFileService fileService)
        {
            _fsmgr = fsmgr;
            _fileService = fileService;
        }

        public Stream GetStream(StringUdi udi)
        {
            if (udi.EntityType != "partial-view")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fileService.GetPartialViewFileContentStream(udi.Id);
        }

        /// <summary>
        /// Completes synchronously; the token is not observed.
        /// </summary>
        public Task<Stream> GetStreamAsync(StringUdi udi, CancellationToken token)
            => Task.FromResult(GetStream(udi));

        /// <summary>
        /// Line endings are normalised by the wrapper before hashing so the same view saved with
        /// CRLF or LF gives one checksum; a missing file gives null.
        /// </summary>
        public Stream GetChecksumStream(StringUdi udi)
        {
            var stream = GetStream(udi);
            return stream == null ? null : CrLfStream.Wrap(stream);
        }

        public long GetLength(StringUdi udi)
        {
            if (udi.EntityType != "partial-view")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fileService.GetPartialViewFileSize(udi.Id);
        }

        public void SetStream(StringUdi udi, Stream stream)
        {
            if (udi.EntityType != "partial-view")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            _fileService.SetPartialViewFileContent(udi.Id, stream);
        }

        public string GetVirtualPath(StringUdi udi)
        {
            if (udi.EntityType != "partial-view")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fsmgr.PartialViewsFileSystem.GetUrl(udi.Id);
        }

        /// <summary>
        /// Writes synchronously and returns an already completed task.
        /// </summary>
        public Task SetStreamAsync(StringUdi udi, Stream stream, CancellationToken token)
        {
            SetStream(udi, stream);
            return Async.CompletedTask;
        }

        /// <summary>
        /// Follows the partial views file system; Set throws NotSupportedException when it is
        /// false.
        /// </summary>
        public bool CanSetPhysical => _fsmgr.PartialViewsFileSystem.CanAddPhysical;

        /// <summary>
        /// The capability check comes before the entity type check, so an unsupported system throws
        /// even for a wrong udi.
        /// </summary>
        public void Set(StringUdi udi, string path, bool copy = false)
        {
            if (CanSetPhysical == false)
                throw new NotSupportedException();

            if (udi.EntityType != "partial-view")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            _fsmgr.PartialViewsFileSystem.AddFile(udi.Id, path, copy);
        }

        public string GetPhysicalPath(StringUdi udi)
        {
            if (udi.EntityType != "partial-view")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fsmgr.PartialViewsFileSystem.GetFullPath(udi.Id);
        }
    }
}
