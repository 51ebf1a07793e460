/*
 * Gives tests a scratch folder under the system temp path, named with a fresh GUID so runs don't
 * collide; File and Text write content at a relative path after creating its parent folders, and
 * Dispose deletes the whole tree. Parallel test runs are switched off for the assembly.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A folder under the system's temp folder, removed on Dispose.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "backup-tests-" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Root);
        }

        public string File(string relative, byte[] content)
        {
            string path = Path.Combine(Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllBytes(path, content);
            return path;
        }

        public string Text(string relative, string content)
        {
            return File(relative, System.Text.Encoding.UTF8.GetBytes(content));
        }

        public void Dispose()
        {
            // An IOException, such as one from a file still held open, is swallowed so cleanup
            // doesn't fail the test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
