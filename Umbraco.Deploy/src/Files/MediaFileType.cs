using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.IO;
using Umbraco.Core.Logging;
using Umbraco.Core.Services;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Extensions;
using Umbraco.Deploy.IO;

namespace Umbraco.Deploy.Files
{
    /// <summary>
    /// Handles only udis whose entity type is "media-file"; every member that takes a udi, except
    /// the two path getters, rejects any other type.
    /// </summary>
    [FileUdi("media-file")]
    internal class MediaFileType : IFileType
    {
        private readonly IMediaFileSystem _mediaFileSystem;
        private readonly IMediaService _mediaService;
        private readonly IDeploySettings _deploySettings;
        private readonly ILogger _logger;

        public MediaFileType(IMediaFileSystem mediaFileSystem, IMediaService mediaService, IDeploySettings deploySettings, ILogger logger)
        {
            _mediaFileSystem = mediaFileSystem;
            _mediaService = mediaService;
            _deploySettings = deploySettings;
            _logger = logger;
        }

        public Stream GetStream(StringUdi udi)
        {
            if (udi.EntityType != "media-file")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            return _mediaService.GetMediaFileContentStream(udi.Id);
        }

        public Task<Stream> GetStreamAsync(StringUdi udi, CancellationToken token)
            => Task.FromResult(GetStream(udi));

        /// <summary>
        /// The checksum covers the full file size plus the head of the content, not the whole file.
        /// For a file of 1,000 bytes the stream begins with the bytes of "1000:::" followed by the
        /// leading content bytes.
        /// </summary>
        public Stream GetChecksumStream(StringUdi udi)
        {
            Stream stream;

            if (udi.EntityType != "media-file")
                throw new InvalidOperationException($"Unexpected entity type \"{udi.EntityType}\".");

            stream = _mediaService.GetMediaFileContentStream(udi.Id);
            // A missing file yields no checksum stream rather than an error.
            if (stream == null) return null;

            // A head size of zero or less means the whole content is hashed.
            if (DeployConstants.MediaChecksumHeadSize > 0)
                stream = HeadStream.Wrap(stream,
                    DeployConstants.MediaChecksumHeadSize);

            // The size comes from the full file, so two files sharing a head but differing in
            // length still produce different checksums.
            var fileSize = _mediaService.GetMediaFileSize(udi.Id);
            var headers = Encoding.UTF8.GetBytes(fileSize + ":::");
            stream = new CombinedStream(new MemoryStream(headers), stream);

            return stream;
        }

        public long GetLength(StringUdi udi)
        {
            if (udi.EntityType != "media-file")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            // When the setting is on, the safe variant is called with the logger instead of the
            // plain size lookup.
            return _deploySettings.ContinueOnMediaFilePathTooLongException
                ? _mediaService.GetMediaFileSizeSafe(udi.Id, _logger)
                : _mediaService.GetMediaFileSize(udi.Id);
        }

        public void SetStream(StringUdi udi, Stream stream)
        {
            if (udi.EntityType != "media-file")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            // The same setting chooses the safe write, which is given the logger, over the plain
            // write.
            if (_deploySettings.ContinueOnMediaFilePathTooLongException)
                _mediaService.SetMediaFileContentSafe(udi.Id, stream, _logger);
            else
                _mediaService.SetMediaFileContent(udi.Id, stream);
        }

        /// <summary>
        /// Media exposes no virtual path.
        /// </summary>
        public string GetVirtualPath(StringUdi udi)
        {
            return null;
        }

        /// <summary>
        /// Runs synchronously; the token is not observed.
        /// </summary>
        public Task SetStreamAsync(StringUdi udi, Stream stream, CancellationToken token)
        {
            SetStream(udi, stream);
            return Async.CompletedTask;
        }

        public bool CanSetPhysical => _mediaFileSystem.CanAddPhysical;

        /// <summary>
        /// Throws NotSupportedException when the media file system cannot add physical files,
        /// before the entity type is checked.
        /// </summary>
        public void Set(StringUdi udi, string path, bool copy = false)
        {
            if (CanSetPhysical == false)
                throw new NotSupportedException();

            if (udi.EntityType != "media-file")
                throw new InvalidEntityTypeException($"Unexpected entity type \"{udi.EntityType}\".");

            _mediaFileSystem.AddFile(udi.Id, path, copy);
        }

        public string GetPhysicalPath(StringUdi udi)
        {
            // machines can't share physical file paths
            return null;
        }
    }
}
