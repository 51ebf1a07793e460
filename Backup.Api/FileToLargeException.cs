/*
 * Exception whose message is simply the file name passed in.
 */
using System;

namespace Backup.Api
{
	public class FileToLargeException : Exception
	{
		public FileToLargeException(string filename)
			: base(filename)
		{

		}
	}
}
