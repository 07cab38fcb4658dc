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
    /// Handles "template-file" udis; the file system is chosen by extension, ".cshtml" to MVC views
    /// and ".master" to macro partials.
    /// </summary>
    [FileUdi("template-file")]
    internal class TemplateFileType : IFileType
    {
        private readonly IFileSystems _fsmgr;
        private readonly IFileService _fileService;

        public TemplateFileType(IFileSystems fsmgr, IFileService fileService)
        {
            _fsmgr = fsmgr;
            _fileService = fileService;
        }

        public Stream GetStream(StringUdi udi)
        {
            if (udi.EntityType != "template-file")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fileService.GetTemplateFileContentStream(udi.Id);
        }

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
            if (udi.EntityType != "template-file")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _fileService.GetTemplateFileSize(udi.Id);
        }

        public void SetStream(StringUdi udi, Stream stream)
        {
            if (udi.EntityType != "template-file")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            _fileService.SetTemplateFileContent(udi.Id, stream);
        }

        public string GetVirtualPath(StringUdi udi)
        {
            if (udi.EntityType != "template-file")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            // by construction, the virtual path of a template file can be resolved
            if (udi.Id.EndsWith(".cshtml"))
                return _fsmgr.MvcViewsFileSystem.GetUrl(udi.Id); // like "~/Views/page1.cshtml"
            // Any id ending in neither extension falls through to an InvalidOperationException.
            if (udi.Id.EndsWith(".master"))
                return _fsmgr.MacroPartialsFileSystem.GetUrl(udi.Id);

            throw new InvalidOperationException($"Could not get virtual path for \"{udi}\".");
        }

        public Task SetStreamAsync(StringUdi udi, Stream stream, CancellationToken token)
        {
            SetStream(udi, stream);
            return Async.CompletedTask;
        }

        /// <summary>
        /// Reflects only the MVC views file system, though ".master" files are added to the macro
        /// partials file system.
        /// </summary>
        public bool CanSetPhysical => _fsmgr.MvcViewsFileSystem.CanAddPhysical;

        /// <summary>
        /// Unlike the other file types, CanSetPhysical is not checked; an id with neither extension
        /// throws.
        /// </summary>
        public void Set(StringUdi udi, string path, bool copy = false)
        {
            if (udi.EntityType != "template-file")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            // by construction
            if (udi.Id.EndsWith(".cshtml"))
            {
                _fsmgr.MvcViewsFileSystem.AddFile(udi.Id, path, copy);
                return;
            }
            if (udi.Id.EndsWith(".master"))
            {
                _fsmgr.MacroPartialsFileSystem.AddFile(udi.Id, path, copy);
                return;
            }

            throw new InvalidOperationException($"Could not add \"{udi}\".");
        }

        public string GetPhysicalPath(StringUdi udi)
        {
            if (udi.EntityType != "template-file")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            // by construction
            if (udi.Id.EndsWith(".cshtml"))
                return _fsmgr.MvcViewsFileSystem.GetFullPath(udi.Id);
            // Ids with other extensions throw rather than returning null.
            if (udi.Id.EndsWith(".master"))
                return _fsmgr.MacroPartialsFileSystem.GetFullPath(udi.Id);

            throw new InvalidOperationException($"Could not get physical path for \"{udi}\".");
        }
    }
}
