using System;
using System.Buffers.Binary;
using System.IO;

namespace OpenSubtitles
{
    public static class Hasher
    {
        private const int ChunkSize = 64 * 1024;

        /// <summary>
        /// The OpenSubtitles movie hash: the file's length plus every 64-bit little-endian word of
        /// its first and last 64 KiB, wrapping on overflow, written most significant byte first.
        /// </summary>
        public static byte[] ComputeMovieHash(Stream input)
        {
            ulong hash = (ulong)input.Length;
            hash += SumChunk(input, 0);
            hash += SumChunk(input, Math.Max(0, input.Length - ChunkSize));

            var result = new byte[8];
            BinaryPrimitives.WriteUInt64BigEndian(result, hash);
            return result;
        }

        private static ulong SumChunk(Stream input, long offset)
        {
            var buffer = new byte[ChunkSize];
            input.Position = offset;
            var read = input.ReadAtLeast(buffer, ChunkSize, throwOnEndOfStream: false);

            ulong sum = 0;
            for (var i = 0; i + 8 <= read; i += 8)
            {
                sum += BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(i));
            }

            return sum;
        }
    }
}
