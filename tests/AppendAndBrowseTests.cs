/*
 * AppendAndBrowseTests writes an archive, reopens it to add a second part with one changed file
 * and one deletion, and then checks many index queries. It checks which files count as current,
 * versions, folder listings and deletions, and restores both versions of the changed file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Backup.Api;
using Xunit;

namespace Tests
{
    public class AppendAndBrowseTests
    {
        [Fact]
        public void ReopenedArchiveKeepsBothPartsAndItsDeletions()
        {
            using (var dir = new TempFolder())
            {
                string src = Path.Combine(dir.Root, "src");
                string changed = dir.Text("src/changed.txt", "first version");
                string deleted = dir.Text("src/deleted.txt", "to be deleted");
                string kept = dir.Text("src/kept.txt", "kept");
                string nested = dir.Text("src/sub/nested.txt", "nested");
                string archive = Path.Combine(dir.Root, "archive.bak");
                using (var backuper = Backuper.Create(archive))
                    backuper.AddFiles(new[] { changed, deleted, kept, nested }.Select(BackupFile.Create).ToArray());

                // The pause keeps the second part's creation time and the rewritten file's write
                // time apart from those of the first part.
                Thread.Sleep(20);
                File.WriteAllText(changed, "second version");
                using (var backuper = Backuper.Open(archive))
                {
                    // A temp entry is added and cleared again before anything else happens, and
                    // none of the assertions below sees it.
                    backuper.Index.AddTempFile(src, "kept.txt", DateTime.UtcNow);
                    backuper.Index.ClearTempFiles();
                    backuper.AddFiles(new[] { BackupFile.Create(changed) });
                    // The deletion is recorded in the part opened now, the second one.
                    backuper.Index.DeleteFiles(backuper.Index.GetAllFiles().Where(f => f.Path == deleted).ToList());
                }

                using (var restorer = new Restorer(archive))
                {
                    Indexer index = restorer.Index;
                    var parts = index.GetBackupParts();
                    Assert.Equal(2, parts.Count);
                    Assert.True(parts[0].Created < parts[1].Created);
                    // The first part lists all four original files.
                    Assert.Equal(new[] { changed, deleted, kept, nested }, index.GetFiles(parts[0]).Select(f => f.Path).OrderBy(p => p));
                    var second = Assert.Single(index.GetFiles(parts[1]));
                    Assert.Equal(changed, second.Path);

                    long deletedId = index.GetAllFiles().Single(f => f.Path == deleted).Id;
                    // GetDeletedFiles gives ids per part, so the deletion is in the second part
                    // only.
                    Assert.Equal(new[] { deletedId }, index.GetDeletedFiles(parts[1]));
                    Assert.Empty(index.GetDeletedFiles(parts[0]));
                    Assert.Equal(new[] { deletedId }, index.GetDeleteIds());
                    // GetAllFiles keeps every stored version and the deleted file: 4 from part one
                    // plus 1 from part two make 5.
                    Assert.Equal(5, index.GetAllFiles().Count);
                    // GetIncrementalFiles drops the deleted file but keeps both versions of
                    // changed.
                    Assert.Equal(new[] { changed, changed, kept, nested }, index.GetIncrementalFiles().Select(f => f.Path).OrderBy(p => p));
                    var dictionary = index.GetIncrementalFilesInDictionary();
                    // There is one entry for each live path, keyed by the path's GetHashCode, so
                    // the two versions of changed collapse into one: 3 entries.
                    Assert.Equal(3, dictionary.Count);
                    // For kept, the value is the id stored in the first part, the only part that
                    // holds it.
                    Assert.Equal(index.GetFiles(parts[0]).Single(f => f.Path == kept).Id, dictionary[kept.GetHashCode()]);
                    // When the dictionary is limited to the first part, it still maps the
                    // later-deleted file.
                    Assert.Equal(deletedId, index.GetIncrementalFilesInDictionary(parts[0])[deleted.GetHashCode()]);
                    // GetBaseFiles gives each live path once.
                    Assert.Equal(new[] { changed, kept, nested }, index.GetBaseFiles().Select(f => f.Path).OrderBy(p => p));
                    // Only direct children of src are listed: nested (in sub) and the deleted file
                    // are left out.
                    Assert.Equal(new[] { changed, kept }, index.GetFilesInPath(src).Select(f => f.Path).OrderBy(p => p));
                    // The argument is a pattern with %, and the result lists the subfolder sub.
                    Assert.Equal(new[] { Path.Combine(src, "sub") }, index.GetDirsInPath(src + "%"));

                    var versions = index.GetAllVersionsOfAFile(second);
                    Assert.Equal(2, versions.Count);
                    Assert.Equal(second.LastWriteTimeUtc, index.GetFileTime(second.Id));
                    var part = Assert.Single(index.GetFileParts(second.Id));
                    Assert.Equal(second.Id, part.FileId);

                    // The version whose id differs from second is the first one, so old.txt gets
                    // the first text.
                    restorer.Restore(versions.Single(v => v.Id != second.Id), Path.Combine(dir.Root, "old.txt"));
                    restorer.Restore(second, Path.Combine(dir.Root, "new.txt"));
                    Assert.Equal("first version", File.ReadAllText(Path.Combine(dir.Root, "old.txt")));
                    Assert.Equal("second version", File.ReadAllText(Path.Combine(dir.Root, "new.txt")));
                }
            }
        }
    }
}
