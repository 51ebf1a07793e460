// Stand-in for the QuickLZ compression library, which no package registry serves. It hands the
// work on to the framework's DeflateStream, so its output is not QuickLZ's format: it reads back
// only what it wrote itself.
using System.IO;
using System.IO.Compression;

public static class QuickLZ
{
    public static byte[] Compress(byte[] source)
    {
        using (var output = new MemoryStream())
        {
            using (var deflate = new DeflateStream(output, CompressionMode.Compress))
                deflate.Write(source, 0, source.Length);
            return output.ToArray();
        }
    }

    public static byte[] Decompress(byte[] source)
    {
        using (var output = new MemoryStream())
        {
            using (var deflate = new DeflateStream(new MemoryStream(source), CompressionMode.Decompress))
                deflate.CopyTo(output);
            return output.ToArray();
        }
    }
}
