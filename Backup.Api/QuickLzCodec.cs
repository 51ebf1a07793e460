/*
 * QuickLzCodec adapts the static QuickLZ class to ICompression. Decompress reads only data that
 * QuickLZ.Compress wrote.
 */
using Backup.Api.Compression;

namespace Backup.Api
{
    public class QuickLzCodec : ICompression
    {
        public byte[] Compress(byte[] source)
        {
            return QuickLZ.Compress(source);
        }

        public byte[] Decompress(byte[] source)
        {
            return QuickLZ.Decompress(source);
        }
    }
}
