/*
 * RoundTripTests backs up a file of several blocks, an empty file and a text file in a subfolder.
 * It checks that the archive lists their full paths and that each one restores byte for byte.
 */
using System;
using System.IO;
using System.Linq;
using Backup.Api;
using Xunit;

namespace Tests
{
    public class RoundTripTests
    {
        [Fact]
        public void FilesBackedUpAreListedAndRestoredByteForByte()
        {
            using (var dir = new TempFolder())
            {
                var random = new Random(1);
                // Two full blocks plus 1000 bytes, so the file fills three blocks and the last one
                // is partial.
                byte[] large = new byte[Constants.MaxBlockSize * 2 + 1000];
                random.NextBytes(large);
                string[] sources =
                {
                    dir.File("src/large.bin", large),
                    dir.File("src/empty.txt", new byte[0]),
                    dir.Text("src/sub/text.txt", string.Join(",", Enumerable.Range(0, 50000))),
                };
                string archive = Path.Combine(dir.Root, "archive.bak");

                using (var backuper = Backuper.Create(archive))
                {
                    backuper.AddFiles(sources.Select(BackupFile.Create).ToArray());
                    // An empty NotBackuped means every file was stored, the empty one included.
                    Assert.Empty(backuper.NotBackuped);
                }

                using (var restorer = new Restorer(archive))
                {
                    var files = restorer.Index.GetAllFiles();
                    // Stored paths are the full source paths, so the sorted lists must match
                    // exactly.
                    Assert.Equal(sources.OrderBy(p => p), files.Select(f => f.Path).OrderBy(p => p));

                    string to = Path.Combine(dir.Root, "to");
                    restorer.Restore(files, new StatusHandler(TimeSpan.FromSeconds(1)), toPath: to);
                    Assert.Empty(restorer.NotRestored);
                    foreach (string source in sources)
                        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(to + source));
                }
            }
        }
    }
}
