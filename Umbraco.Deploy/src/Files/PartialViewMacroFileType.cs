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
    /// Handles only udis whose entity type is "partial-view-macro", stored in the macro partials
    /// file system.
    /// </summary>
    [FileUdi("partial-view-macro")]
    internal class PartialViewMacroFileType : IFileType
    {
        private readonly IFileSystems _fsmgr;
        private readonly IFileService _fileService;

        public PartialViewMacroFileType(IFileSystems fsmgr, IFileService fileService)
        {
            _fsmgr = fsmgr;
            _fileService = fileService;
        }

        public Stream GetStream(StringUdi udi)
        {
            if (udi.EntityType != "partial-view-macro")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fileService.GetPartialViewMacroFileContentStream(udi.Id);
        }

        /// <summary>
        /// Completes synchronously; the token is not observed.
        /// </summary>
        public Task<Stream> GetStreamAsync(StringUdi udi, CancellationToken token)
            => Task.FromResult(GetStream(udi));

        /// <summary>
        /// Line endings are normalised before hashing so CRLF and LF copies match; a missing file
        /// gives null.
        /// </summary>
        public Stream GetChecksumStream(StringUdi udi)
        {
            var stream = GetStream(udi);
            return stream == null ? null : CrLfStream.Wrap(stream);
        }

        public long GetLength(StringUdi udi)
        {
            if (udi.EntityType != "partial-view-macro")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fileService.GetPartialViewMacroFileSize(udi.Id);
        }

        public void SetStream(StringUdi udi, Stream stream)
        {
            if (udi.EntityType != "partial-view-macro")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            _fileService.SetPartialViewMacroFileContent(udi.Id, stream);
        }

        public string GetVirtualPath(StringUdi udi)
        {
            if (udi.EntityType != "partial-view-macro")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fsmgr.MacroPartialsFileSystem.GetUrl(udi.Id);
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
        /// Follows the macro partials file system; Set throws NotSupportedException when it is
        /// false.
        /// </summary>
        public bool CanSetPhysical => _fsmgr.MacroPartialsFileSystem.CanAddPhysical;

        /// <summary>
        /// The capability check comes before the entity type check.
        /// </summary>
        public void Set(StringUdi udi, string path, bool copy = false)
        {
            if (CanSetPhysical == false)
                throw new NotSupportedException();

            if (udi.EntityType != "partial-view-macro")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            _fsmgr.MacroPartialsFileSystem.AddFile(udi.Id, path, copy);
        }

        public string GetPhysicalPath(StringUdi udi)
        {
            if (udi.EntityType != "partial-view-macro")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fsmgr.MacroPartialsFileSystem.GetFullPath(udi.Id);
        }
    }
}
