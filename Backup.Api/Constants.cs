namespace Backup.Api
{
    public static class Constants
    {
        /// <summary>
        /// Size of the blocks files are cut into; a block must fit Backuper's write buffer.
        /// </summary>
        public const int MaxBlockSize = 1024 * 1024;
    }
}
