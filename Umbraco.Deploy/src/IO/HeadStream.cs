using System;
using System.IO;

namespace Umbraco.Deploy.IO
{
    /// <summary>
    /// A read-only stream that exposes the first bytes of another stream only.
    /// </summary>
    /// <remarks>
    /// <para>Reading starts at the current position of the inner stream, and leaves the inner stream
    /// positioned right after the bytes that were read. Disposing the head stream disposes the inner stream.</para>
    /// </remarks>
    public class HeadStream : ReadOnlyStreamBase
    {
        private readonly Stream _inner;
        private long _remaining;

        /// <summary>
        /// Initializes a new instance of the <see cref="HeadStream"/> class.
        /// </summary>
        /// <param name="inner">The inner stream.</param>
        /// <param name="length">The maximum number of bytes to read from the inner stream.</param>
        public HeadStream(Stream inner, long length)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            _remaining = length;
        }

        /// <summary>
        /// Wraps a stream so that only its first bytes can be read.
        /// </summary>
        public static Stream Wrap(Stream inner, long length) => new HeadStream(inner, length);

        public override int Read(byte[] buffer, int offset, int count)
        {
            ValidateArguments(buffer, offset, count);
            if (_remaining <= 0 || count == 0) return 0;

            var read = _inner.Read(buffer, offset, (int) Math.Min(count, _remaining));
            _remaining -= read;
            return read;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
