using System;
using System.IO;

namespace Umbraco.Deploy.IO
{
    /// <summary>
    /// A read-only stream that reads a first stream to its end, then a second one.
    /// </summary>
    /// <remarks>
    /// <para>Disposing the combined stream disposes both streams.</para>
    /// </remarks>
    public class CombinedStream : ReadOnlyStreamBase
    {
        private readonly Stream _first;
        private readonly Stream _second;
        private bool _firstDone;

        /// <summary>
        /// Initializes a new instance of the <see cref="CombinedStream"/> class.
        /// </summary>
        /// <param name="first">The stream that is read first.</param>
        /// <param name="second">The stream that is read next.</param>
        public CombinedStream(MemoryStream first, Stream second)
        {
            _first = first ?? throw new ArgumentNullException(nameof(first));
            _second = second ?? throw new ArgumentNullException(nameof(second));
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            ValidateArguments(buffer, offset, count);
            if (count == 0) return 0;

            if (_firstDone == false)
            {
                var read = _first.Read(buffer, offset, count);
                if (read > 0) return read;
                _firstDone = true;
            }

            return _second.Read(buffer, offset, count);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _first.Dispose();
                _second.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
