/*
 * AddingTests checks the asynchronous and queue-fed ways of adding files to an archive. It also
 * checks that a disposed QueueStream hands out nothing and how a write error is raised. The error
 * test needs the Unix ln command and /dev/full.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Backup.Api;
using Xunit;

namespace Tests
{
    public class AddingTests
    {
        [Fact]
        public void FilesAddedAsynchronouslyAndFromAQueueStreamReachTheArchive()
        {
            using (var dir = new TempFolder())
            {
                string[] direct = Enumerable.Range(0, 4).Select(i => dir.Text("direct/" + i + ".txt", "direct " + i)).ToArray();
                string[] queued = Enumerable.Range(0, 3).Select(i => dir.Text("queued/" + i + ".txt", "queued " + i)).ToArray();
                string archive = Path.Combine(dir.Root, "archive.bak");
                using (var backuper = Backuper.Create(archive))
                {
                    var events = new List<string>();
                    var finished = new ManualResetEvent(false);
                    // The 1 ms interval is short, yet the assertion below still expects only the
                    // Begin and Finnish events with their counts.
                    var status = new StatusHandler(TimeSpan.FromMilliseconds(1));
                    status.Begin += (sender, value, count) => events.Add("begin " + value + "/" + count);
                    status.Finnish += (sender, value, count) => { events.Add("finish " + value + "/" + count); finished.Set(); };
                    backuper.AddFilesAsync(direct.Select(BackupFile.Create).ToArray(), status);
                    Assert.True(finished.WaitOne(30000));
                    // Begin reports 0 of 4 files and Finnish reports 4 of 4, and the events arrive
                    // in that order.
                    Assert.Equal(new[] { "begin 0/4", "finish 4/4" }, events);

                    var ready = new ManualResetEvent(false);
                    Exception error = null;
                    using (var queue = new QueueStream<BackupFile>())
                    {
                        // The first callback signals completion and the second receives the
                        // exception, so ready is set on either outcome and error tells them apart.
                        backuper.StartAddFilesFromQueueStream(queue, (sender, e) => ready.Set(), (sender, e) => { error = e; ready.Set(); });
                        foreach (string file in queued)
                            queue.Enqueue(BackupFile.Create(file));
                        queue.WaitForEnd();
                    }
                    // The wait is capped at 30 seconds so that a hang fails the test instead of
                    // blocking it.
                    Assert.True(ready.WaitOne(30000));
                    Assert.Null(error);
                }

                // The archive is reopened only after the Backuper is disposed. All seven paths
                // from both ways of adding must be listed.
                using (var restorer = new Restorer(archive))
                    Assert.Equal(direct.Concat(queued).OrderBy(p => p), restorer.Index.GetAllFiles().Select(f => f.Path).OrderBy(p => p));
            }
        }

        [Fact]
        public void DisposedQueueStreamDequeuesNothing()
        {
            var queue = new QueueStream<string>();
            queue.Enqueue("left over");
            queue.Dispose();
            string item;
            // After Dispose the queued item is not handed out: Dequeue returns false and sets item
            // to null.
            Assert.False(queue.Dequeue(out item));
            Assert.Null(item);
        }

        [Fact]
        public void WriteErrorIsThrownByAddFiles()
        {
            using (var dir = new TempFolder())
            {
                // Just over 65 blocks of seeded random bytes, which barely compress, so a lot of
                // data must actually be written.
                var data = new byte[65 * Constants.MaxBlockSize + 1];
                new Random(3).NextBytes(data);
                string source = dir.File("random.bin", data);
                string archive = Path.Combine(dir.Root, "full.bak");
                // The archive path becomes a symlink to /dev/full, on which every write fails with
                // "no space left on device".
                System.Diagnostics.Process.Start("ln", "-s /dev/full " + archive).WaitForExit();
                // No using here, because Dispose is expected to throw at the end.
                var backuper = Backuper.Create(archive);

                var thrown = Assert.ThrowsAny<Exception>(() => backuper.AddFiles(new[] { BackupFile.Create(source) }));
                // AddFiles rethrows the very exception object that WriteException holds.
                Assert.Same(backuper.WriteException, thrown);

                Exception reported = null;
                var status = new StatusHandler(TimeSpan.FromSeconds(1));
                var finished = new ManualResetEvent(false);
                status.Finnish += (sender, value, count) => finished.Set();
                // The asynchronous path reports the same stored exception to errorHandler and
                // still raises Finnish.
                backuper.AddFilesAsync(new[] { BackupFile.Create(source) }, status, errorHandler: (sender, e) => reported = e);
                Assert.True(finished.WaitOne(30000));
                Assert.Same(backuper.WriteException, reported);
                Assert.Throws<IOException>(() => backuper.Dispose());
            }
        }
    }
}
