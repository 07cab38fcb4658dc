using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.IO;

namespace Umbraco.Deploy.Environments.Http
{
    /// <summary>
    /// Describes the state of a file upload.
    /// </summary>
    /// <remarks>
    /// <para>While files have to be downloaded file by file, uploading files can be done by sending more than
    /// one file within an HTTP request. This class is responsible for managing this.</para>
    /// </remarks>
    internal class UploadFilesState
    {
        private readonly IFileTypeCollection _fileTypes;
        private readonly StringUdi[] _udis;
        private readonly long[] _lengths;
        private int _udiIndex;
        private int _sequence;

        private Stream _udiStream;
        private byte[] _udiMeta;
        private int _udiMetaIndex;
        private long _availableLength;

        // 4 bytes trailer
        private readonly byte[] _trailer = { (byte)'\r', (byte)'\n', (byte)'\r', (byte)'\n' };
        private int _trailerIndex;

        // Gets or sets the request maximum length.
        public long RequestMaxLength { get; set; } = 512 * 1024 * 1024;

        /// <summary>
        /// Initializes a new instance of the <see cref="UploadFilesState"/> class.
        /// </summary>
        /// <param name="fileTypes">A filetype collection.</param>
        /// <param name="udis">The udis of the entities to transfer.</param>
        /// <param name="sessionId">A session identifier.</param>
        /// <param name="boundary">Optional boundary.</param>
        /// <remarks>
        /// <para>If no boundary is specified, one is computed.</para>
        /// </remarks>
        public UploadFilesState(IFileTypeCollection fileTypes, IEnumerable<StringUdi> udis, Guid sessionId, string boundary = null)
        {
            _fileTypes = fileTypes;
            _udis = udis.ToArray();
            _lengths = new long[_udis.Length];
            // Starts at -1 so the first increment selects index 0.
            _udiIndex = -1;
            _sequence = 0;
            _udiStream = null;

            // A value of -1 means no file is selected yet. Both readers test only > 0 or <= 0.
            _availableLength = -1;

            SessionId = sessionId;
            // Without a given boundary, the first 16 hex digits of a new GUID are used.
            Boundary = boundary ?? Guid.NewGuid().ToString("N").Substring(0, 16);
        }

        /// <summary>
        /// Gets the session identifier.
        /// </summary>
        public Guid SessionId { get; }

        /// <summary>
        /// Gets the boundary.
        /// </summary>
        public string Boundary { get; }

        /// <summary>
        /// Gets the next sequence number and increment it.
        /// </summary>
        public int Sequence()
        {
            // Post-increment, so the first call returns 0.
            return _sequence++;
        }

        /// <summary>
        /// Returns true straight away while the current file (header included) still has bytes
        /// left, so a file split across requests resumes rather than restarting.
        /// </summary>
        private bool NextUdi()
        {
            if (_availableLength > 0)
            {
                return true;
            }

            while (_udiIndex < _udis.Length - 1)
            {
                _udiIndex++;
                var length = _lengths[_udiIndex];
                // A negative entry comes from a failed GetLength and marks the file as skipped.
                if (length < 0) continue; // if failed just skip

                _availableLength = length;

                var udi = _udis[_udiIndex];
                var fileType = _fileTypes[udi.EntityType];
                _udiStream = fileType.GetStream(udi);

                if (_udiStream == null) continue; // if failed just skip

                _udiMeta = GetMeta(udi, _availableLength);
                _udiMetaIndex = 0;
                // From here on _availableLength counts header plus content bytes.
                _availableLength += _udiMeta.Length;

                return true;
            }

            return false;
        }

        private long GetNextContentLength()
        {
            var requestMaxLength = RequestMaxLength;

            if (_availableLength <= 0)
            {
                var endOfContent = true;
                // while we have nothing in the stream...
                while (_udiIndex < _udis.Length - 1) // this is going to end the the last udi at most
                {
                    // move to next file
                    _udiIndex++;
                    // skip if gone wrong
                    var udi = _udis[_udiIndex];
                    var fileType = _fileTypes[udi.EntityType];
                    var length = _lengths[_udiIndex] = GetLength(fileType, udi);
                    if (length < 0) continue;

                    // get a meta stream - file udi content length
                    _udiMeta = GetMeta(udi, length);
                    _udiMetaIndex = 0;
                    // set available length = length of content + length of meta
                    _availableLength = length + _udiMeta.Length;

                    _udiStream = fileType.GetStream(udi);
                    if (_udiStream != null)
                    {
                        // we cannot write the trailer at this time
                        // and we can go on and peek length for the following files

                        endOfContent = false;
                        break;
                    }

                    _availableLength = -1;
                }

                // if endOfContent - there is nothing left in the udiStream to read
                // as soon as NextContentLength is 0, no more request will be issued
                if (endOfContent)
                    return _trailer.Length - _trailerIndex; // trailer is after boundary
            }

            // reduce requestMaxLength by the length of what we have available
            requestMaxLength -= _availableLength;

            // Peeks ahead while the budget lasts, storing each length in _lengths so NextUdi can
            // reuse it and skip files marked -1.
            for (var i = _udiIndex + 1; requestMaxLength > 0 && i < _udis.Length; i++)
            {
                // requestMaxLength still has a value and there are more udis
                // we are going to add the file udi content length based on the remaining udis we have
                // but skip if length operation throws or returns a negative value

                var udi = _udis[i];
                var fileType = _fileTypes[udi.EntityType];
                var length = _lengths[i] = GetLength(fileType, udi);
                if (length < 0)
                    continue;

                var meta = GetMeta(udi, length);
                // reduce the requestMaxLength by the length of the files content  + meta
                requestMaxLength -= length + meta.Length;
            }

            // reduce requestMaxLength by the lenght of the trailer
            requestMaxLength -= _trailer.Length;

            if (requestMaxLength == RequestMaxLength)
                return 0;

            // if requestMaxLength remaining
            return requestMaxLength > 0
                ? RequestMaxLength - requestMaxLength
                : RequestMaxLength; // equals to the max
        }

        // Gets the length of the file content.
        private static long GetLength(IFileType fileType, StringUdi udi)
        {
            try
            {
                return fileType.GetLength(udi);
            }
            catch
            {
                // Any failure to measure a file is mapped to -1, which callers treat as "skip this
                // file".
                return -1;
            }
        }

        // Gets the binary meta-data associated with a file (udi + content-length).
        private static byte[] GetMeta(StringUdi udi, long length)
        {
            // Example: a 1234-byte file gives CRLF, the udi, CRLF, "1234", CRLF.
            var s = $"\r\n{udi}\r\n{length}\r\n";
            return Encoding.UTF8.GetBytes(s);
        }

        /// <summary>
        /// Prepares the content.
        /// </summary>
        /// <returns>Whether there is any content to send in the request.</returns>
        public bool NextContent()
        {
            NextContentLength = GetNextContentLength();
            return NextContentLength > 0;
        }

        /// <summary>
        /// Gets the length of the content to be sent in the next request.
        /// </summary>
        public long NextContentLength { get; private set; }

        /// <summary>
        /// Writes file content to a stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <returns>A task that will write content to the stream when executed.</returns>
        public async Task WriteNextContentAsync(Stream stream)
        {
            // The budget per call is RequestMaxLength, not NextContentLength.
            var length = RequestMaxLength;

            while (length > 0)
            {
                // if we cannot pick a udi stream
                if (NextUdi() == false)
                {
                    // write the closing trailer
                    var available = _trailer.Length - _trailerIndex;
                    // The conversion cannot overflow because the count is at most the 4-byte
                    // trailer. Only part of the trailer may fit, and _trailerIndex lets a later
                    // request finish it.
                    var copied = Convert.ToInt32(Math.Min(length, available));
                    stream.Write(_trailer, _trailerIndex, copied);
                    _trailerIndex += copied;
                    break;
                }

                if (_udiMeta != null)
                {
                    // write meta in the stream given remaining content-max-length
                    var available = _udiMeta.Length - _udiMetaIndex;
                    var copied = Convert.ToInt32(Math.Min(length, available));
                    stream.Write(_udiMeta, _udiMetaIndex, copied);
                    // The header may be split across requests; _udiMetaIndex lets the next request
                    // carry on where this one stopped.
                    if (copied == available)
                    {
                        _udiMeta = null;
                    }
                    else
                    {
                        _udiMetaIndex += copied;
                    }
                    // Header bytes are removed here, so after the header is written
                    // _availableLength counts content bytes only.
                    _availableLength -= copied;
                    length -= copied;
                }

                // either write the complete _udiStream
                // or a partial one with length up to the remaining length
                Stream source = _availableLength <= length ? _udiStream : new HeadStream(_udiStream, length);
                long copiedLength = Math.Min(_availableLength, length);
                await source.CopyToAsync(stream);

                _availableLength -= copiedLength;
                // Clamped so a file that is shorter than its reported length cannot leave a
                // negative count.
                if (_availableLength < 0)
                    _availableLength = 0;
                if (_availableLength == 0 && _udiStream != null)
                {
                    _udiStream.Dispose();
                    _udiStream = null;
                }
                length -= copiedLength;
            }
        }
    }
}
