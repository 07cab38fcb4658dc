/*
 * Fetches deployable files from another environment through a RemoteUmbracoEnvironment client,
 * passing the session id given at construction on each call. Only the remote address is known, so
 * the client is built around a minimal environment description made from that URL. Text content is
 * read by turning the fetched stream into a string. The batch methods hand the identifiers and a
 * file type collection straight to the client.
 */
using System;
using System.IO;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.Environments;

namespace Umbraco.Deploy.Files
{
    public class RemoteFileSource : IFileSource
    {
        private readonly Guid _sessionId;
        private readonly RemoteUmbracoEnvironment _remoteEnv;

        public RemoteFileSource(Guid sessionId, Uri remoteUrl)
        {
            _sessionId = sessionId;

            var remoteInfo = new ShallowEnvironmentInfo(remoteUrl);
            _remoteEnv = new RemoteUmbracoEnvironment(remoteInfo);
        }

        public Stream GetFileStream(StringUdi udi)
        {
            return _remoteEnv.GetFileStream(_sessionId, udi);
        }

        public async Task<Stream> GetFileStreamAsync(StringUdi udi, CancellationToken token)
        {
            // ConfigureAwait(false) avoids resuming on the captured request context, so a caller
            // that blocks on this task does not deadlock.
            return await _remoteEnv.GetFileStreamAsync(_sessionId, udi, token).ConfigureAwait(false);
        }

        public string GetFileContent(StringUdi udi)
        {
            using (var stream = GetFileStream(udi))
            {
                // A null stream from the client gives null content.
                if (stream == null) return null;
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public async Task<string> GetFileContentAsync(StringUdi udi, CancellationToken token)
        {
            using (var stream = await GetFileStreamAsync(udi, token).ConfigureAwait(false))
            {
                if (stream == null) return null;
                using (var reader = new StreamReader(stream))
                {
                    // Reading asynchronously keeps the thread free while the remote body
                    // downloads.
                    return await reader.ReadToEndAsync().ConfigureAwait(false);
                }
            }
        }

        public long GetFileLength(StringUdi udi)
        {
            throw new NotImplementedException();
        }

        public Task<long> GetFileLengthAsync(StringUdi udi, CancellationToken token)
        {
            throw new NotImplementedException();
        }

        public void GetFiles(System.Collections.Generic.IEnumerable<StringUdi> udis, IFileTypeCollection fileTypes)
        {
            // The batch call returns nothing; the file type collection is passed along for the
            // client to use with the fetched files.
            _remoteEnv.GetFileStreams(_sessionId, udis, fileTypes);
        }

        public async Task GetFilesAsync(System.Collections.Generic.IEnumerable<StringUdi> udis, IFileTypeCollection fileTypes, CancellationToken token)
        {
            await _remoteEnv.GetFileStreamsAsync(_sessionId, udis, fileTypes, token).ConfigureAwait(false);
        }
    }
}
