using System;

namespace Backup.Api
{
	/// <summary>
	/// Exception thrown if a backup holds no index and none lies beside it.
	/// </summary>
	public class BackupBrokenAndIndexNotFoundException : Exception
	{
		/// <summary>
		/// Initilize a new instance of this class.
		/// </summary>
		/// <param name="filename">Filename of backup</param>
        public BackupBrokenAndIndexNotFoundException(string filename) : base(filename) { }
	}
}
