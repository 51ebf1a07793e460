/*
 * FileSystemDifferenceTests compares a folder on disk with the files an archive lists. After the
 * backup, one file is deleted, one gets a new write time and two are added, one of which a regex
 * excludes. It then checks the added, changed and deleted lists.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Backup.Api;
using Xunit;

namespace Tests
{
    public class FileSystemDifferenceTests
    {
        [Fact]
        public void DifferenceFindsAddedChangedAndDeletedFilesButNotExcludedOnes()
        {
            using (var dir = new TempFolder())
            {
                string src = Path.Combine(dir.Root, "src");
                string kept = dir.Text("src/kept.txt", "kept");
                string changed = dir.Text("src/changed.txt", "changed");
                string deleted = dir.Text("src/deleted.txt", "deleted");
                string archive = Path.Combine(dir.Root, "archive.bak");
                using (var backuper = Backuper.Create(archive))
                    backuper.AddFiles(new[] { kept, changed, deleted }.Select(BackupFile.Create).ToArray());

                File.Delete(deleted);
                // The write time moves an hour ahead while the content stays the same, and that
                // alone is enough to count the file as changed.
                File.SetLastWriteTimeUtc(changed, DateTime.UtcNow.AddHours(1));
                string added = dir.Text("src/sub/added.txt", "added");
                // This .log file matches the exception regex, so it appears in no list.
                dir.Text("src/sub/excluded.log", "excluded");

                FileSystemDifference.Result result;
                using (var restorer = new Restorer(archive))
                {
                    var difference = new FileSystemDifference { BackupFiles = restorer.Index.GetAllFiles() };
                    difference.Directories.Add(src);
                    difference.Exceptions.Add(new Regex(@"\.log$"));
                    result = difference.CreateDifference();
                }

                // Adds and Changes hold paths, and Deletes holds the ApiFile entries from the
                // archive.
                Assert.Equal(new[] { added }, result.Adds);
                Assert.Equal(new[] { changed }, result.Changes);
                Assert.Equal(deleted, Assert.Single(result.Deletes).Path);
                // GetAllFiles lists the added paths before the changed ones.
                Assert.Equal(new[] { added, changed }, result.GetAllFiles());
            }
        }
    }
}
