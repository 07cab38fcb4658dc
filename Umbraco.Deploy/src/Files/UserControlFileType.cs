/*
 * Reads and writes user control files for deployment, addressed by a StringUdi whose entity type
 * must be "usercontrol" and whose Id names the file. IFileService supplies content streams and
 * sizes and stores new content, and the user controls file system from FileSystemProviderManager
 * supplies URLs and full paths and takes physical adds. Async members do their work synchronously
 * before returning.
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
    [FileUdi("usercontrol")]
    internal class UserControlFileType : IFileType
    {
        private readonly FileSystemProviderManager _fsmgr;
        private readonly IFileService _fileService;

        public UserControlFileType(FileSystemProviderManager fsmgr, IFileService fileService)
        {
            _fsmgr = fsmgr;
            _fileService = fileService;
        }

        public Stream GetStream(StringUdi udi)
        {
            // Every udi-taking member passes through a check like this one, directly or by calling
            // GetStream or SetStream, so mismatched entity types raise InvalidEntityTypeException.
            if (udi.EntityType != "usercontrol") throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fileService.GetUserControlFileContentStream(udi.Id);
        }

        public Task<Stream> GetStreamAsync(StringUdi udi, CancellationToken token)
        {
            // This wraps the synchronous read in a completed task; cancellation is never checked,
            // and errors surface from this call itself.
            return Task.FromResult(GetStream(udi));
        }

        public Stream GetChecksumStream(StringUdi udi)
        {
            var stream = GetStream(udi);
            // When the file service returns no stream, the result is null instead of a wrapped
            // stream; otherwise the content is read through CrLfStream.
            return stream == null ? null : CrLfStream.Wrap(stream);
        }

        public long GetLength(StringUdi udi)
        {
            if (udi.EntityType != "usercontrol") throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fileService.GetUserControlFileSize(udi.Id);
        }

        public void SetStream(StringUdi udi, Stream stream)
        {
            if (udi.EntityType != "usercontrol") throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            _fileService.SetUserControlFileContent(udi.Id, stream);
        }

        public string GetVirtualPath(StringUdi udi)
        {
            if (udi.EntityType != "usercontrol") throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fsmgr.UserControlsFileSystem.GetUrl(udi.Id);
        }

        public Task SetStreamAsync(StringUdi udi, Stream stream, CancellationToken token)
        {
            SetStream(udi, stream);
            // The content has already been stored before this completed task is returned, so
            // callers gain no concurrency by awaiting it.
            return Async.CompletedTask;
        }

        public bool CanSetPhysical { get { return _fsmgr.UserControlsFileSystem.CanAddPhysical; } }

        public void Set(StringUdi udi, string path, bool copy = false)
        {
            // Support is tested ahead of the entity type, so NotSupportedException wins over
            // InvalidEntityTypeException when both apply.
            if (!CanSetPhysical)
                throw new NotSupportedException();

            if (udi.EntityType != "usercontrol") throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            _fsmgr.UserControlsFileSystem.AddFile(udi.Id, path, copy);
        }

        public string GetPhysicalPath(StringUdi udi)
        {
            if (udi.EntityType != "usercontrol") throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fsmgr.UserControlsFileSystem.GetFullPath(udi.Id);
        }
    }
}
