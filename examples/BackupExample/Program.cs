/*
 * BackupExample runs a full cycle. It backs a folder up into an archive with an optional password,
 * reopens the archive, lists its files and restores them. It prints every file that could not be
 * backed up or restored, and its exit code is 1 when any restore failed.
 */
using System;
using System.IO;
using System.Linq;
using Backup.Api;

namespace BackupExample
{
    /// <summary>
    /// Backs up a folder into an archive, lists the archive and restores it into another folder.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: BackupExample <folder> <archive> <restore-folder> [password]");
                return 1;
            }
            string password = args.Length > 3 ? args[3] : null;

            // When no fourth argument is given, password is null and is passed to Create as it is.
            using (Backuper backuper = Backuper.Create(args[1], password))
            {
                // Path.GetFullPath makes the stored paths absolute, and the restore below
                // recreates those paths beneath the restore folder.
                backuper.AddFiles(Backup.FileSystemHelper.GetAllFiles(Path.GetFullPath(args[0])).Select(BackupFile.Create).ToArray());
                foreach (var failed in backuper.NotBackuped)
                    Console.WriteLine("not backed up: {0} ({1})", failed.Key, failed.Value.Message);
            }

            // The handler hands out the password only on the first try (tryCount 0). A wrong
            // password makes the next call cancel instead of asking again.
            Indexer.PasswordRequest = delegate(object sender, string filename, out bool cancel, int tryCount, Exception e)
            {
                cancel = tryCount > 0;
                return password;
            };
            using (Restorer restorer = new Restorer(args[1]))
            {
                var files = restorer.Index.GetAllFiles();
                foreach (var file in files)
                    Console.WriteLine("{0}\t{1} bytes", file.Path, file.Length);
                restorer.Restore(files, new StatusHandler(TimeSpan.FromSeconds(1)), toPath: Path.GetFullPath(args[2]));
                foreach (var failed in restorer.NotRestored)
                    Console.WriteLine("not restored: {0} ({1})", failed.Key, failed.Value.Message);
                Console.WriteLine("{0} files restored into {1}", files.Count - restorer.NotRestored.Count, args[2]);
                // Exit code 0 means every listed file was restored, and 1 means at least one
                // failed.
                return restorer.NotRestored.Count == 0 ? 0 : 1;
            }
        }
    }
}
