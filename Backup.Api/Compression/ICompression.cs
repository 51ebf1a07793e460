/*
 * Declares a byte-array contract for compressing data and reversing it.
 */
namespace Backup.Api.Compression
{
    public interface ICompression
    {
        byte[] Compress(byte[] source);
        byte[] Decompress(byte[] source);
    }
}
