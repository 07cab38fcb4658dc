using System;
using System.IO;
using Umbraco.Deploy.IO;

namespace Umbraco.Deploy.Core
{
    /// <summary>
    /// A read-only stream that reads a text stream with its line endings normalized to LF, so that
    /// a file has the same checksum whether it was saved with CRLF, CR or LF line endings.
    /// </summary>
    /// <remarks>
    /// <para>CRLF and lone CR both become LF. Disposing the stream disposes the inner stream.</para>
    /// </remarks>
    public class CrLfStream : ReadOnlyStreamBase
    {
        private const byte Cr = (byte) '\r';
        private const byte Lf = (byte) '\n';

        private readonly Stream _inner;
        private byte[] _buffer = new byte[0];
        private bool _skipLf;

        /// <summary>
        /// Initializes a new instance of the <see cref="CrLfStream"/> class.
        /// </summary>
        public CrLfStream(Stream inner)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        }

        /// <summary>
        /// Wraps a stream so that its line endings read as LF.
        /// </summary>
        public static Stream Wrap(Stream inner) => new CrLfStream(inner);

        public override int Read(byte[] buffer, int offset, int count)
        {
            ValidateArguments(buffer, offset, count);
            if (count == 0) return 0;

            if (_buffer.Length < count)
                _buffer = new byte[count];

            // loop, because a chunk made only of the LF of a CRLF produces nothing
            while (true)
            {
                var read = _inner.Read(_buffer, 0, count);
                if (read == 0) return 0;

                var written = 0;
                for (var i = 0; i < read; i++)
                {
                    var b = _buffer[i];
                    if (b == Lf && _skipLf)
                    {
                        _skipLf = false;
                        continue;
                    }

                    _skipLf = b == Cr;
                    buffer[offset + written++] = b == Cr ? Lf : b;
                }

                if (written > 0) return written;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
