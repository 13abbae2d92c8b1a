using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IXSALIA.Utils
{
    /// <summary>
    /// Helpers for reading and writing raw bytes on streams.
    /// </summary>
    public static class StreamUtils
    {
        /// <summary>
        /// Reads every byte that can be read from the stream now: until a read times out or
        /// returns 0.
        /// </summary>
        /// <param name="stream">The stream to read from.</param>
        /// <returns>The bytes read, possibly none.</returns>
        public static IEnumerable<byte> ReadAllBytes(Stream stream)
        {
            var bytes = new List<byte>();
            var buffer = new byte[4096];

            try
            {
                int amountRead;
                while ((amountRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    bytes.AddRange(buffer.Take(amountRead));
                }
            }
            catch (TimeoutException)
            {
                // nothing more arrived within the stream's read timeout
            }

            return bytes;
        }

        /// <summary>
        /// Writes all the given bytes to the stream.
        /// </summary>
        /// <param name="stream">The stream to write to.</param>
        /// <param name="bytes">The bytes to write.</param>
        public static void WriteBytes(Stream stream, IEnumerable<byte> bytes)
        {
            var array = bytes.ToArray();
            stream.Write(array, 0, array.Length);
        }
    }
}
