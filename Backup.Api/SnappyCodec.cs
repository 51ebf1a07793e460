/*
 * SnappyCodec adapts the Snappier library's Snappy class to ICompression, and each call takes and
 * returns one whole block as an array.
 */
using Backup.Api.Compression;
using Snappier;

namespace Backup.Api
{
    public class SnappyCodec : ICompression
    {
        public byte[] Compress(byte[] source)
        {
            return Snappy.CompressToArray(source);
        }

        public byte[] Decompress(byte[] source)
        {
            return Snappy.DecompressToArray(source);
        }
    }
}
