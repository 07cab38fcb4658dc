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
    /// Handles only udis whose entity type is "script", stored in the scripts file system.
    /// </summary>
    [FileUdi("script")]
    internal class ScriptFileType : IFileType
    {
        private readonly IFileSystems _fsmgr;
        private readonly IFileService _fileService;

        public ScriptFileType(IFileSystems fsmgr, IFileService fileService)
        {
            _fsmgr = fsmgr;
            _fileService = fileService;
        }

        public Stream GetStream(StringUdi udi)
        {
            if (udi.EntityType != "script")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fileService.GetScriptFileContentStream(udi.Id);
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
            if (udi.EntityType != "script")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fileService.GetScriptFileSize(udi.Id);
        }

        public void SetStream(StringUdi udi, Stream stream)
        {
            if (udi.EntityType != "script")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            _fileService.SetScriptFileContent(udi.Id, stream);
        }

        public string GetVirtualPath(StringUdi udi)
        {
            if (udi.EntityType != "script")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fsmgr.ScriptsFileSystem.GetUrl(udi.Id);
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
        /// Follows the scripts file system; Set throws NotSupportedException when it is false.
        /// </summary>
        public bool CanSetPhysical => _fsmgr.ScriptsFileSystem.CanAddPhysical;

        /// <summary>
        /// The capability check comes before the entity type check.
        /// </summary>
        public void Set(StringUdi udi, string path, bool copy = false)
        {
            if (CanSetPhysical == false)
                throw new NotSupportedException();

            if (udi.EntityType != "script")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            _fsmgr.ScriptsFileSystem.AddFile(udi.Id, path, copy);
        }

        public string GetPhysicalPath(StringUdi udi)
        {
            if (udi.EntityType != "script")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fsmgr.ScriptsFileSystem.GetFullPath(udi.Id);
        }
    }
}
