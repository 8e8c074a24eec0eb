using System;
using System.IO;

namespace GaltaLia
{
    /// <summary>A stream read once from start to end: everything else is unsupported.</summary>
    public abstract class ReadStream : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        /// <summary>
        /// Forward-only streams have no known length; sizes come from archive headers instead.
        /// </summary>
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>A read-only stream of known length that seeks by keeping its own position.</summary>
    public abstract class SeekableReadStream : ReadStream
    {
        protected long Pos;
        public override bool CanSeek => true;
        /// <summary>
        /// Length is required because Seek from SeekOrigin.End is measured from it.
        /// </summary>
        public abstract override long Length { get; }
        public override long Position { get => Pos; set => Seek(value, SeekOrigin.Begin); }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // Seek only moves Pos and reads nothing; subclasses read at Pos. A position past the
            // end is allowed, and only a negative one is rejected.
            long p = origin == SeekOrigin.Begin ? offset : origin == SeekOrigin.Current ? Pos + offset : Length + offset;
            if (p < 0) throw new IOException("스트림 앞보다 앞으로 갈 수 없습니다.");
            return Pos = p;
        }
    }
}
