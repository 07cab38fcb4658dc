using System;
using System.IO;
using Umbraco.Core.Logging;
using Umbraco.Core.Services;

namespace Umbraco.Deploy.Extensions
{
    internal static class MediaServiceExtensions
    {
        /// <summary>
        /// Gets the size of a media file, or -1 (not found) when its path is too long.
        /// </summary>
        public static long GetMediaFileSizeSafe(this IMediaService mediaService, string filepath, ILogger logger)
        {
            try
            {
                return mediaService.GetMediaFileSize(filepath);
            }
            catch (PathTooLongException e)
            {
                logger.Warn(typeof(MediaServiceExtensions), e, "Media file {FilePath} is skipped, its path is too long.", filepath);
                return -1;
            }
        }

        /// <summary>
        /// Writes the content of a media file, skipping it with a warning when its path is too long.
        /// </summary>
        public static void SetMediaFileContentSafe(this IMediaService mediaService, string filepath, Stream stream, ILogger logger)
        {
            try
            {
                mediaService.SetMediaFileContent(filepath, stream);
            }
            catch (PathTooLongException e)
            {
                logger.Warn(typeof(MediaServiceExtensions), e, "Media file {FilePath} is not written, its path is too long.", filepath);
            }
        }
    }
}
