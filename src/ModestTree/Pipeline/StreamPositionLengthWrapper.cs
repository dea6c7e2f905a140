/*
 * Wraps another stream and counts the bytes each Read returns, starting from the position given at
 * construction, against a declared total length. Length and Position report those counted values.
 * Seeking, writing and setting the length are refused.
 */
using System;
using System.IO;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// A read-only, forward-only stream over another that gives the Length and Position the inner
    /// one cannot (an HTTP body of a known content length). Reading checks the inner stream
    /// against that length: ending early or running past it throws.
    /// </summary>
    public class StreamPositionLengthWrapper : Stream
    {
        readonly Stream _inner;
        readonly long _length;
        long _position;

        /// <summary>
        /// The position is where counting starts, so a wrapper created at 100 with length 500
        /// expects 400 more bytes before the inner stream ends.
        /// </summary>
        public StreamPositionLengthWrapper(Stream inner, long position, long length)
        {
            _inner = inner;
            _position = position;
            _length = length;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => _length;

        public override long Position
        {
            get { return _position; }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = _inner.Read(buffer, offset, count);

            // The count check keeps a zero-byte request, which returns 0, from being taken as an
            // early end.
            if (read == 0 && count > 0 && _position < _length)
            {
                throw new IOException("stream ended after {0} of {1} bytes".Fmt(_position, _length));
            }

            _position += read;

            // The check runs after the addition, so the extra bytes are already in the caller's
            // buffer; e.g. length 10, position 8, reading 4 throws at 12.
            if (_position > _length)
            {
                throw new IOException("stream is longer than its length of {0} bytes".Fmt(_length));
            }

            return read;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The wrapper owns the inner stream and disposes it along with itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _inner.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
