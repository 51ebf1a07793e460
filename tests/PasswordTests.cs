/*
 * PasswordTests builds a password-protected archive for each test and checks how opening it asks
 * for the password through the static Indexer.PasswordRequest. It checks the try count, canceling
 * and having no handler. It also checks that the stored blocks hide the plaintext and depend on
 * the password.
 */
using System;
using System.IO;
using System.Linq;
using Backup.Api;
using Xunit;

namespace Tests
{
    public class PasswordTests : IDisposable
    {
        private readonly TempFolder _dir = new TempFolder();
        private readonly string _archive;
        private readonly string _source;

        public PasswordTests()
        {
            // The repeated word makes the plaintext easy to search for in the archive bytes later.
            _source = _dir.Text("src/secret.txt", string.Concat(Enumerable.Repeat("classified ", 10000)));
            _archive = Path.Combine(_dir.Root, "protected.bak");
            using (var backuper = Backuper.Create(_archive, "secret"))
                backuper.AddFiles(new[] { BackupFile.Create(_source) });
        }

        public void Dispose()
        {
            // PasswordRequest is static, so it is reset to keep one test's handler out of the
            // next.
            Indexer.PasswordRequest = null;
            _dir.Dispose();
        }

        [Fact]
        public void ProtectedArchiveRestoresAfterTheWrongPasswordIsAskedAgain()
        {
            Assert.True(Indexer.HasPassword(_archive));
            var tries = new[] { "wrong", "secret" };
            int asked = 0;
            Indexer.PasswordRequest = delegate(object sender, string filename, out bool cancel, int tryCount, Exception e)
            {
                Assert.Equal(_archive, filename);
                // tryCount starts at 0 and grows by one after each wrong answer.
                Assert.Equal(asked, tryCount);
                cancel = false;
                return tries[asked++];
            };

            using (var restorer = new Restorer(_archive))
            {
                // Two calls were made: "wrong" was refused and "secret" was accepted.
                Assert.Equal(2, asked);
                string to = Path.Combine(_dir.Root, "to");
                // withoutPath places the file directly in to, without its source folders.
                restorer.Restore(restorer.Index.GetAllFiles(), new StatusHandler(TimeSpan.FromSeconds(1)), toPath: to, withoutPath: true);
                Assert.Empty(restorer.NotRestored);
                Assert.Equal(File.ReadAllBytes(_source), File.ReadAllBytes(Path.Combine(to, "secret.txt")));
            }
            // The plaintext word must not appear anywhere in the archive bytes.
            Assert.DoesNotContain("classified", File.ReadAllText(_archive));
        }

        [Fact]
        public void PasswordsOfEqualLengthEncryptDifferently()
        {
            string other = Path.Combine(_dir.Root, "other.bak");
            using (var backuper = Backuper.Create(other, "sekret"))
                backuper.AddFiles(new[] { BackupFile.Create(_source) });

            Assert.NotEqual(Blocks(_archive), Blocks(other));
        }

        private static byte[] Blocks(string archive)
        {
            byte[] all = File.ReadAllBytes(archive);
            // Bytes 1 to 8 hold an Int64 index position. The blocks lie between the 9-byte header
            // and that position; for example, a position of 5000 takes bytes 9 to 4999.
            return all.Skip(9).Take((int)BitConverter.ToInt64(all, 1) - 9).ToArray();
        }

        [Fact]
        public void OpeningWithItsPasswordNeedsNoHandler()
        {
            // Passing the password to Open means PasswordRequest is not needed for this step.
            using (var backuper = Backuper.Open(_archive, "secret"))
                backuper.AddFile(BackupFile.Create(_dir.Text("src/more.txt", "more")));

            Indexer.PasswordRequest = delegate(object sender, string filename, out bool cancel, int tryCount, Exception e)
            {
                cancel = false;
                return "secret";
            };
            using (var restorer = new Restorer(_archive))
                Assert.Equal(2, restorer.Index.GetAllFiles().Count);
        }

        [Fact]
        public void NoHandlerOrACancelStopsTheOpening()
        {
            // When no handler is set, opening throws BadBackupPasswordException.
            Assert.Throws<BadBackupPasswordException>(() => new Restorer(_archive));

            Indexer.PasswordRequest = delegate(object sender, string filename, out bool cancel, int tryCount, Exception e)
            {
                cancel = true;
                return null;
            };
            // When the handler cancels, opening throws CancelOpeningException, which carries the
            // archive's file name.
            var canceled = Assert.Throws<CancelOpeningException>(() => new Restorer(_archive));
            Assert.Equal(_archive, canceled.Filename);
        }
    }
}
