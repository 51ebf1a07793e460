using System;
using Backup.Api.Compression;
using SQLWrapper;

namespace Backup.Api
{
    /// <summary>
    ///   Compression level.
    /// </summary>
    public enum CompressionLevels
    {
        /// <summary>
        ///   Dont compress
        /// </summary>
        None, 
        /// <summary>
        ///   Normal compression. Might be slow.
        /// </summary>
        Normal
    }

    /// <summary>
    ///   Compression mode
    /// </summary>
    public enum CompressionMode
    {
        /// <summary>
        ///   No compression
        /// </summary>
        None,
        /// <summary>
        ///   Use QuickLZ as compression
        /// </summary>
        QuickLZ,

        /// <summary>
        ///   Use GZip as compression
        /// </summary>
        GZip,
        /// <summary>
        ///   Use Snappy as compression
        /// </summary>
        Snappy
    }

    /// <summary>
    /// Returns the password to try, sets cancel to stop asking, and gets the attempt count and the
    /// error from the last failed try.
    /// </summary>
    public delegate string PasswordRequestEventHandler(object sender, string filename, out bool cancel, int tryCount, Exception e);
}
