using Backup.Api.Localization;
using System;

namespace Backup.Api
{
	/// <summary>
	/// Exception thrown if password is bad while opening backup
	/// </summary>
	public class BadBackupPasswordException : Exception
	{
		/// <summary>
		/// Initilize a new instance of this class.
		/// </summary>
		/// <param name="filename">Filename of backup</param>
        public BadBackupPasswordException(string filename, Exception innerException) : base(filename, innerException) { }
	}
}
