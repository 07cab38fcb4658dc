using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Core;
using Umbraco.Deploy.Environments.Http.Formatting.Parsers.AspNet;

namespace Umbraco.Deploy.Environments.Http
{
    /// <summary>
    /// Receives the files that an <see cref="UploadFilesState"/> sends, into the temporary file
    /// source of a session.
    /// </summary>
    /// <remarks>
    /// <para>The files come as a sequence of "\r\n{udi}\r\n{length}\r\n" headers, each followed by
    /// that many bytes of content, and end with the "\r\n\r\n" trailer. A header or a file may be
    /// split across requests, so the receiver keeps its state from one request to the next, and
    /// the requests must come in their sequence order.</para>
    /// </remarks>
    internal class UploadFilesReceiver
    {
        private enum Expecting
        {
            Header,
            Content,
            Nothing
        }

        private readonly TempFileSource _fileSource;
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        private readonly List<byte> _line = new List<byte>();
        private readonly List<string> _headerLines = new List<string>();
        private Expecting _expecting = Expecting.Header;
        private int _nextSequence;
        private StringUdi _udi;
        private long _remaining;
        private bool _created;

        public UploadFilesReceiver(TempFileSource fileSource)
        {
            _fileSource = fileSource ?? throw new ArgumentNullException(nameof(fileSource));
        }

        /// <summary>
        /// Receives the content of one request.
        /// </summary>
        /// <param name="stream">The content of the request.</param>
        /// <param name="sequence">The sequence number of the request, from 0.</param>
        /// <param name="token">A cancellation token.</param>
        /// <returns><see cref="ParserState.Done"/> when the trailer has been received,
        /// <see cref="ParserState.NeedMoreData"/> when more requests must follow, or
        /// <see cref="ParserState.Invalid"/> when the content or the sequence is wrong.</returns>
        public async Task<ParserState> ReceiveAsync(Stream stream, int sequence, CancellationToken token)
        {
            await _lock.WaitAsync(token).ConfigureAwait(false);
            try
            {
                if (sequence != _nextSequence || _expecting == Expecting.Nothing)
                    return ParserState.Invalid;
                _nextSequence++;

                var buffer = new byte[64 * 1024];
                int count;
                while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                {
                    var index = 0;
                    while (index < count)
                    {
                        switch (_expecting)
                        {
                            case Expecting.Header:
                                if (ReadHeader(buffer, ref index, count) == false)
                                    return ParserState.Invalid;
                                if (_expecting == Expecting.Content && _remaining == 0)
                                {
                                    // an empty file
                                    await WriteAsync(buffer, index, 0).ConfigureAwait(false);
                                    _expecting = Expecting.Header;
                                }
                                break;

                            case Expecting.Content:
                                var length = (int) Math.Min(_remaining, count - index);
                                await WriteAsync(buffer, index, length).ConfigureAwait(false);
                                index += length;
                                _remaining -= length;
                                if (_remaining == 0)
                                    _expecting = Expecting.Header;
                                break;

                            default:
                                // nothing may follow the trailer
                                return ParserState.Invalid;
                        }
                    }
                }

                return _expecting == Expecting.Nothing ? ParserState.Done : ParserState.NeedMoreData;
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Reads header bytes up to the end of the buffer or of the header.
        /// </summary>
        private bool ReadHeader(byte[] buffer, ref int index, int count)
        {
            while (index < count)
            {
                _line.Add(buffer[index++]);
                var n = _line.Count;
                if (n < 2 || _line[n - 2] != '\r' || _line[n - 1] != '\n')
                    continue;

                var text = Encoding.UTF8.GetString(_line.ToArray(), 0, n - 2);
                _line.Clear();
                _headerLines.Add(text);

                switch (_headerLines.Count)
                {
                    case 1:
                        // the header and the trailer start with an empty line
                        if (text.Length != 0) return false;
                        break;

                    case 2:
                        if (text.Length == 0)
                        {
                            // "\r\n\r\n" is the trailer
                            _headerLines.Clear();
                            _expecting = Expecting.Nothing;
                            return true;
                        }
                        break;

                    default:
                        _udi = Udi.Parse(_headerLines[1]) as StringUdi;
                        if (_udi == null || long.TryParse(text, out _remaining) == false || _remaining < 0)
                            return false;
                        _headerLines.Clear();
                        _created = false;
                        _expecting = Expecting.Content;
                        return true;
                }
            }

            return true;
        }

        private async Task WriteAsync(byte[] buffer, int index, int length)
        {
            using (var content = new MemoryStream(buffer, index, length, false))
            {
                // the first part of a file creates it, the next ones append to it
                if (_created)
                {
                    await _fileSource.AppendAsync(_udi, content).ConfigureAwait(false);
                }
                else
                {
                    await _fileSource.CreateAsync(_udi, content).ConfigureAwait(false);
                    _created = true;
                }
            }
        }
    }
}
