/*
 * Checks two Backup.Api helpers: that the MD5 text hash comes as hyphen-separated uppercase hex
 * pairs and is empty for null or empty text, and that a file packet keeps its id and writes to a
 * new file.
 */
using System.IO;
using Backup.Api;
using Xunit;

namespace Tests
{
    public class UtilsTests
    {
        [Fact]
        public void MD5HashIsUppercaseHexPairsAndEmptyForNoText()
        {
            Assert.Equal("90-01-50-98-3C-D2-4F-B0-D6-96-3F-7D-28-E1-7F-72", Utils.GetMD5Hash("abc"));
            Assert.Equal(string.Empty, Utils.GetMD5Hash(null));
            Assert.Equal(string.Empty, Utils.GetMD5Hash(string.Empty));
        }

        [Fact]
        public void FilePacketWritesIntoANewFile()
        {
            using (var dir = new TempFolder())
            {
                string path = Path.Combine(dir.Root, "packet.bin");
                Packet packet = Packet.CreateFilePacket(7, path);
                Assert.Equal(7, packet.Id);
                packet.BaseStream.WriteByte(42);
                // The packet is closed before the file is read back, so the written byte is there
                // and the file is no longer held open.
                packet.Close();
                Assert.Equal(new byte[] { 42 }, File.ReadAllBytes(path));
            }
        }
    }
}
