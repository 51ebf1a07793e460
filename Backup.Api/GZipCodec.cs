/*
 * GZipCodec implements ICompression with the framework's GZipStream. Each call takes a whole block
 * as an array and returns a new array. Decompress reverses only data in gzip format, such as the
 * output of Compress.
 */
using System.IO;
using System.IO.Compression;
using Backup.Api.Compression;

namespace Backup.Api
{
    public class GZipCodec : ICompression
    {
        public byte[] Compress(byte[] source)
        {
            using (var output = new MemoryStream())
            {
                // The inner using closes the GZipStream before ToArray runs, so its last
                // compressed data and the gzip trailer are in the MemoryStream.
                // MemoryStream.ToArray still works after the stream is closed.
                using (var gzip = new GZipStream(output, System.IO.Compression.CompressionMode.Compress))
                    gzip.Write(source, 0, source.Length);
                return output.ToArray();
            }
        }

        public byte[] Decompress(byte[] source)
        {
            using (var output = new MemoryStream())
            {
                // CopyTo reads until the gzip data ends, so the output grows to whatever size the
                // block had before compression.
                using (var gzip = new GZipStream(new MemoryStream(source), System.IO.Compression.CompressionMode.Decompress))
                    gzip.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}
