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
    /// Handles udis whose entity type is "stylesheet", stored in the stylesheets file system.
    /// </summary>
    [FileUdi("stylesheet")]
    internal class StylesheetFileType : IFileType
    {
        private readonly IFileSystems _fsmgr;
        private readonly IFileService _fileService;

        public StylesheetFileType(IFileSystems fsmgr, IFileService fileService)
        {
            _fsmgr = fsmgr;
            _fileService = fileService;
        }

        public Stream GetStream(StringUdi udi)
        {
            if (udi.EntityType != "stylesheet")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fileService.GetStylesheetFileContentStream(udi.Id);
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
            if (udi.EntityType != "stylesheet")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fileService.GetStylesheetFileSize(udi.Id);
        }

        public void SetStream(StringUdi udi, Stream stream)
        {
            if (udi.EntityType != "stylesheet")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            _fileService.SetStylesheetFileContent(udi.Id, stream);
        }

        public string GetVirtualPath(StringUdi udi)
        {
            if (udi.EntityType != "stylesheet")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fsmgr.StylesheetsFileSystem.GetUrl(udi.Id);
        }

        public Task SetStreamAsync(StringUdi udi, Stream stream, CancellationToken token)
        {
            SetStream(udi, stream);
            return Async.CompletedTask;
        }

        /// <summary>
        /// Follows the stylesheets file system; Set throws NotSupportedException when it is false.
        /// </summary>
        public bool CanSetPhysical => _fsmgr.StylesheetsFileSystem.CanAddPhysical;

        /// <summary>
        /// Only the capability is checked here; the udi's entity type is not.
        /// </summary>
        public void Set(StringUdi udi, string path, bool copy = false)
        {
            if (CanSetPhysical == false)
                throw new NotSupportedException();

            _fsmgr.StylesheetsFileSystem.AddFile(udi.Id, path, copy);
        }

        public string GetPhysicalPath(StringUdi udi)
        {
            if (udi.EntityType != "stylesheet")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fsmgr.StylesheetsFileSystem.GetFullPath(udi.Id);
        }
    }
}
