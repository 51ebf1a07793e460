using Backup.Api.Localization;
using System;
using System.Linq;
using System.IO;

namespace Backup.Api
{
	public class BackupFile : ApiFile
	{
		/// <summary>
		/// Do not call this method
		/// </summary>
		public BackupFile()
		{
		}

		/// <summary>
		/// Initalize BackupFile
		/// </summary>
		/// <param name="filename">Source filename</param>
		/// <param name="time">Last write time</param>
		/// <returns></returns>
		public static BackupFile Init(string filename, DateTime time)
		{
			return new BackupFile()
			{
				LastWriteTimeUtc = time,
				Path = filename,
				Name = filename
			};
		}

		/// <summary>
		/// Initalize BackupFile from filename
		/// </summary>
		/// <param name="filename"></param>
		/// <returns></returns>
		public static BackupFile Create(string filename)
		{
			BackupFile result = new BackupFile();
			try
			{
				FileInfo info = new FileInfo(filename);
				result.Length = info.Length;
				try
				{
					if (info.LastAccessTimeUtc.Ticks < info.CreationTimeUtc.Ticks)
						result.LastWriteTimeUtc = info.CreationTimeUtc;
					else
						result.LastWriteTimeUtc = info.LastWriteTimeUtc;
				}
				catch (ArgumentOutOfRangeException)
				{
					result.LastWriteTimeUtc = DateTime.UtcNow;
				}

			}
			catch (Exception e)
			{
				throw new Exception(string.Format("File \"{0}\" can not be created ({1})", filename, e.Message), e);
			}
			result.Path = filename;
			result.Name = filename;
			return result;
		}


	}
}
