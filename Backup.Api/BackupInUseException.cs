using Backup.Api.Localization;
using System;

namespace Backup.Api
{
	/// <summary>
	/// Exception thrown if backup is in use.
	/// </summary>
	public class BackupInUseException : Exception
	{
		/// <summary>
		/// Initialize a new instance of this class.
		/// </summary>
		/// <param name="filename">Filename in use.</param>
        public BackupInUseException(string filename, Exception innerException) : base(filename, innerException) { }
	}
}
