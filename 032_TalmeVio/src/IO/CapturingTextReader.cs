using System;
using System.IO;
using System.Text;

namespace TalmeVio.IO
{
    /// <summary>
    /// Wraps a <see cref="TextReader"/> while a serializer consumes it, retaining a bounded copy of the characters read
    /// so a deserialization failure can log the body it choked on. Buffered reads (Json.NET) share the wrapper's buffer,
    /// so the capture is exact.
    /// </summary>
    public sealed class CapturingTextReader : TextReader
    {
        private readonly TextReader _inner;
        private readonly StringBuilder _captured;
        private readonly int _maxChars;

        public CapturingTextReader(TextReader inner, int maxChars)
        {
            _inner = inner;
            _maxChars = maxChars;
            // Initial capacity is capped at 1024 so a large maxChars does not reserve memory up
            // front; a negative cap starts empty.
            _captured = new StringBuilder(Math.Min(Math.Max(maxChars, 0), 1024));   // grows on demand up to the cap
        }

        /// <summary>The captured text so far (the beginning of the stream, up to the cap).</summary>
        public string Captured => _captured.ToString();

        /// <summary>The number of characters captured so far.</summary>
        public int CapturedLength => _captured.Length;

        public override int Peek() => _inner.Peek();      // not captured - the serializer skips whitespace with it

        public override int Read()
        {
            int c = _inner.Read();
            // Once the cap is reached, reads still pass through but nothing more is stored.
            if (c >= 0 && _captured.Length < _maxChars)
                _captured.Append((char)c);
            return c;
        }

        public override int Read(char[] buffer, int index, int count)
        {
            int n = _inner.Read(buffer, index, count);
            if (n > 0 && _captured.Length < _maxChars)
                _captured.Append(buffer, index, Math.Min(n, _maxChars - _captured.Length));
            return n;
        }

        /// <summary>
        /// Does not dispose the wrapped reader.
        /// </summary>
        protected override void Dispose(bool disposing) => base.Dispose(disposing);   // the caller owns the reader
    }
}
