/*
 * Gives the wrapping streams one read-only, forward-only surface, so subclasses only implement
 * Read. Length, Position, Seek, SetLength and Write all throw NotSupportedException. Each
 * subclass's Read calls ValidateArguments before touching its inner streams.
 */
using System;
using System.IO;

namespace Umbraco.Deploy.IO
{
    /// <summary>
    /// The base class of the forward-only, read-only streams that wrap other streams.
    /// </summary>
    public abstract class ReadOnlyStreamBase : Stream
    {
        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Flush does nothing, since nothing can be written.
        /// </summary>
        public override void Flush()
        { }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected static void ValidateArguments(byte[] buffer, int offset, int count)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
            // The offset and count must fit inside the buffer: with a buffer of 10 bytes, offset 8
            // and count 3 reach byte 11 and are rejected.
            if (count < 0 || offset + count > buffer.Length) throw new ArgumentOutOfRangeException(nameof(count));
        }
    }
}
