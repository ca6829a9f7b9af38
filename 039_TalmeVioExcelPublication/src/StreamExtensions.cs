using System.IO;
using System.Text;

namespace TalmeVio.Excel.Publication
{
    /// <summary>
    /// Byte searches in streams, for finding text in a package part without parsing it.
    /// </summary>
    internal static class StreamExtensions
    {
        /// <summary>
        /// Returns the offset from the stream's current position of the first occurrence of the text in the given
        /// encoding, or -1 when it does not occur. The stream is read to its end.
        /// </summary>
        public static long Seek(Stream stream, string text, Encoding encoding)
        {
            byte[] pattern = encoding.GetBytes(text);
            byte[] data;
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                data = ms.ToArray();
            }

            for (long i = 0; i <= data.LongLength - pattern.LongLength; i++)
            {
                long j = 0;
                while (j < pattern.LongLength && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.LongLength)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
