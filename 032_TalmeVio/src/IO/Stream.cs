using System;
using System.IO;

namespace TalmeVio.IO
{
    /// <summary>
    /// Extension holder; its name hides System.IO.Stream inside this namespace, hence the qualified
    /// parameter type.
    /// </summary>
    public static class Stream
    {
        /// <summary>
        /// Reads a whole stream from its start into a byte array: a 4 KB buffer is doubled whenever it fills and
        /// the stream yields more data, and the result is returned trimmed. A seekable stream's position is restored.
        /// </summary>
        public static byte[] ReadToEnd(this System.IO.Stream stream)
        {
            // Minus one marks a non-seekable stream, which is read from its current position and
            // left consumed.
            long restorePosition;
            if (stream.CanSeek)
            {
                restorePosition = stream.Position;
                stream.Position = 0;
            }
            else
            {
                restorePosition = -1;
            }

            try
            {
                var bytes = new byte[4096];
                var length = 0;
                int read;

                while ((read = stream.Read(bytes, length, bytes.Length - length)) > 0)
                {
                    length += read;

                    // A full buffer cannot tell end of stream from more data, so one extra byte is
                    // probed before doubling.
                    if (length == bytes.Length)
                    {
                        var size = stream.ReadByte();
                        if (size != -1)
                        {
                            var newBytes = new byte[bytes.Length * 2];
                            Buffer.BlockCopy(bytes, 0, newBytes, 0, bytes.Length);
                            // The probed byte is already consumed, so it has to be stored at the
                            // end of the copied data.
                            Buffer.SetByte(newBytes, length, (byte)size);
                            bytes = newBytes;
                            ++length;
                        }
                    }
                }

                // An exact fit is returned without copying, e.g. a 4096-byte stream.
                if (bytes.Length == length)
                    return bytes;

                var result = new byte[length];
                Buffer.BlockCopy(bytes, 0, result, 0, length);

                return result;
            }
            finally
            {
                if (restorePosition != -1)
                    stream.Position = restorePosition;
            }
        }
    }
}
