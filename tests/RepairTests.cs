/*
 * RepairTests damages an archive the way an unfinished backup leaves it: the index position in the
 * header is zeroed and the index is moved to a file beside the archive. The tests check that
 * Repair makes the archive usable again and that an archive with neither the position nor that
 * file cannot be opened.
 */
using System;
using System.IO;
using System.Linq;
using Backup.Api;
using Xunit;

namespace Tests
{
    public class RepairTests
    {
        [Fact]
        public void InterruptedArchiveIsRepairedAndRestores()
        {
            using (var dir = new TempFolder())
            {
                // 100,000 numbered lines give a file of several hundred kilobytes.
                string source = dir.Text("src/log.txt", string.Join("\n", Enumerable.Range(0, 100000)));
                string archive = Path.Combine(dir.Root, "archive.bak");
                using (var backuper = Backuper.Create(archive))
                    backuper.AddFiles(new[] { BackupFile.Create(source) });
                Assert.False(Indexer.IsBrokenBackup(archive));

                // What a Backuper that is never disposed leaves: no index position, the index beside.
                Indexer.ExtractIndex(archive, archive + ".index");
                // Eight zero bytes written at offset 1 clear the header's index position.
                using (var stream = File.OpenWrite(archive))
                {
                    stream.Position = 1;
                    stream.Write(new byte[8], 0, 8);
                }
                Assert.True(Indexer.IsBrokenBackup(archive));

                // Repair takes the index from archive + ".index" and puts it back into the
                // archive.
                Indexer.Repair(archive);

                // The file beside the archive is gone after Repair.
                Assert.False(File.Exists(archive + ".index"));
                Assert.False(Indexer.IsBrokenBackup(archive));
                using (var restorer = new Restorer(archive))
                {
                    string to = Path.Combine(dir.Root, "to");
                    restorer.Restore(restorer.Index.GetAllFiles(), new StatusHandler(TimeSpan.FromSeconds(1)), toPath: to);
                    Assert.Empty(restorer.NotRestored);
                    // The restored copy lies at the full source path beneath the to folder.
                    Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(to + source));
                }
            }
        }

        [Fact]
        public void ArchiveWithoutIndexPositionOrIndexBesideIsBroken()
        {
            using (var dir = new TempFolder())
            {
                // Nine zero bytes form a header with no index position, and no .index file lies
                // beside it.
                string archive = dir.File("empty.bak", new byte[9]);
                Assert.Throws<BackupBrokenAndIndexNotFoundException>(() => new Restorer(archive));
            }
        }
    }
}
