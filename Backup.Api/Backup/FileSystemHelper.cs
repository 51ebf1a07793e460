using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Backup
{
    public static class FileSystemHelper
    {
        private static readonly object Lock = new object();

        public static List<string> GetAllFiles(string directory)
        {
            var dirs = GetAllSubDirectories(directory);
            // Files directly in the root are listed outside the try, so access denied here is
            // thrown to the caller.
            var files = new List<string>(Directory.GetFiles(directory));
            Parallel.ForEach(dirs, d =>
            {
                try
                {
                    lock (Lock)
                    {
                        // Folders whose files cannot be read are skipped silently, so the result
                        // may be partial.
                        files.AddRange(Directory.GetFiles(d));
                    }
                } 
                catch (UnauthorizedAccessException ) { }
            });
            // Order is not stable between runs because folders are scanned in parallel.
            return files;
        }

        public static List<string> GetAllSubDirectories(string directory)
        {
            var res = new List<string>();
            GetAllSubDirectories(directory, res);
            return res;
        }

        private static void GetAllSubDirectories(string directory, List<string> res)
        {
            var dirs = new string[0];
            try
            {
                // A folder that cannot be listed is treated as having no subfolders, and the walk
                // goes on elsewhere.
                dirs = Directory.GetDirectories(directory);
            }
            catch (UnauthorizedAccessException) { }
            Parallel.ForEach(dirs, d =>
            {
                bool added;
                lock (Lock)
                {
                    // The same lock guards the shared list across all recursive parallel calls, so
                    // a folder is added and descended into at most once.
                    added = res.IndexOf(d) == -1;
                    if (added)
                    {
                        res.Add(d);
                    }
                }
                if (added)
                {
                    GetAllSubDirectories(d, res);
                }
            });
        }
    }
}
