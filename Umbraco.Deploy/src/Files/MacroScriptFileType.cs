/*
 * Reads and writes macro script files for deployment, addressed by a StringUdi whose entity type
 * must be "macroscript" and whose Id names the file. Content, size and content writes go through
 * IFileService, while URLs, full paths and physical adds go through the macro scripts file system
 * from FileSystemProviderManager. The async members run synchronously and hand back
 * already-finished tasks.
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
    [FileUdi("macroscript")]
    internal class MacroScriptFileType : IFileType
    {
        private readonly FileSystemProviderManager _fsmgr;
        private readonly IFileService _fileService;

        public MacroScriptFileType(FileSystemProviderManager fsmgr, IFileService fileService)
        {
            _fsmgr = fsmgr;
            _fileService = fileService;
        }

        public Stream GetStream(StringUdi udi)
        {
            // Each method that takes a udi runs this check, either directly or through the method
            // it delegates to, so a udi of any other entity type fails before storage is touched.
            if (udi.EntityType != "macroscript") throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fileService.GetMacroScriptFileContentStream(udi.Id);
        }

        public Task<Stream> GetStreamAsync(StringUdi udi, CancellationToken token)
        {
            // The read happens synchronously on the calling thread and the token is never
            // observed, so an exception is thrown by this call rather than carried in the task.
            return Task.FromResult(GetStream(udi));
        }

        public Stream GetChecksumStream(StringUdi udi)
        {
            var stream = GetStream(udi);
            // A null stream from the file service is returned as null, and only a real stream is
            // wrapped in CrLfStream for checksum reading.
            return stream == null ? null : CrLfStream.Wrap(stream);
        }

        public long GetLength(StringUdi udi)
        {
            if (udi.EntityType != "macroscript") throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fileService.GetMacroScriptFileSize(udi.Id);
        }

        public void SetStream(StringUdi udi, Stream stream)
        {
            if (udi.EntityType != "macroscript") throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            _fileService.SetMacroScriptFileContent(udi.Id, stream);
        }

        public string GetVirtualPath(StringUdi udi)
        {
            if (udi.EntityType != "macroscript") throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fsmgr.MacroScriptsFileSystem.GetUrl(udi.Id);
        }

        public Task SetStreamAsync(StringUdi udi, Stream stream, CancellationToken token)
        {
            SetStream(udi, stream);
            // By the time this task is returned the write has already finished, and any failure
            // from SetStream has already been thrown to the caller.
            return Async.CompletedTask;
        }

        public bool CanSetPhysical { get { return _fsmgr.MacroScriptsFileSystem.CanAddPhysical; } }

        public void Set(StringUdi udi, string path, bool copy = false)
        {
            // This runs before the entity type check, so a file system without physical add
            // support throws NotSupportedException even when the udi is of the wrong type.
            if (!CanSetPhysical)
                throw new NotSupportedException();

            if (udi.EntityType != "macroscript") throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            _fsmgr.MacroScriptsFileSystem.AddFile(udi.Id, path, copy);
        }

        public string GetPhysicalPath(StringUdi udi)
        {
            if (udi.EntityType != "macroscript") throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fsmgr.MacroScriptsFileSystem.GetFullPath(udi.Id);
        }
    }
}
