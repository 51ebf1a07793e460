using System;

namespace Backup.Api
{
    /// <summary>
    /// A file as the index lists it.
    /// </summary>
    public class ApiFile
    {
        private Indexer _indexer;

        public long Id { get; set; }

        public string Path { get; set; }

        public string Name { get; set; }

        public DateTime LastWriteTimeUtc { get; set; }

        public long Length { get; set; }

        /// <summary>
        /// The index this file was read from.
        /// </summary>
        public void SetIndexer(Indexer indexer)
        {
            _indexer = indexer;
        }
    }
}
