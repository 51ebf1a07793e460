using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
namespace Backup.Api
{
public class FileSystemDifference
	{
		
		/// <summary>
		/// Constructor
		/// </summary>
		public FileSystemDifference()
		{
			this.BackupFiles = new List<ApiFile>();
			this.Directories = new List<string>();
			this.Exceptions = new List<Regex>();
		}


		private List<ApiFile> backupFiles;
		/// <summary>
		/// List of Backupfiles
		/// </summary>
		public List<ApiFile> BackupFiles
		{
			get { return backupFiles; }
			set { backupFiles = value; }
		}

		private List<string> directories;
		/// <summary>
		/// List of directories
		/// </summary>
		public List<string> Directories
		{
			get { return directories; }
			set { directories = value; }
		}


		private List<Regex> exceptions;
		/// <summary>
		/// Lists of exceothios as regex onclude
		/// </summary>
		public List<Regex> Exceptions
		{
			get { return exceptions; }
			set { exceptions = value; }
		}


		public Result CreateDifference()
		{
			object locker = new Object();
			List<string> allFiles = new List<string>();
			Parallel.ForEach(Directories, dir => 
			{ 
				lock (locker) allFiles.AddRange(FileSystemHelper.GetAllFiles(dir));
			});	
			Parallel.ForEach (Exceptions, regex =>
			{ 
				for (int i = allFiles.Count - 1; i >= 0; i--)
				{
					lock (locker)
					{
						if (i < allFiles.Count && regex.IsMatch(allFiles[i])) 
							allFiles.RemoveAt(i);
					}
				}
            });        
			
			Result result = new Result();
			foreach (string changed in allFiles.Join(BackupFiles, e => e, e => e.Path, (e, file) => new { path = e, file })
			.Where(e => e.file.LastWriteTimeUtc < File.GetLastWriteTimeUtc(e.file.Path)).Select(e => e.path))
			{
				result.Changes.Add(changed);
			}
			

			Parallel.ForEach (BackupFiles, file1 =>
			{ 
				lock (locker)
				{
					int index = allFiles.IndexOf(file1.Path);
					if (index == -1)
						result.Deletes.Add(file1);
					else
						allFiles.Remove(file1.Path);
				}
		
		    });

			foreach (var file in allFiles)
			{
				result.Adds.Add(file);
			}


			return result;
		}

		/// <summary>
		/// internal method
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		private ApiFile GetApiFile(string value)
		{
			ApiFile result = null;
			var temp = BackupFiles.Where(q => q.Path == value);
			if (temp.Count() > 0)
			{
				result = temp.First();
			}
			return result;
		}

		/// <summary>
		/// Scanresult
		/// </summary>
		public class Result
		{
			/// <summary>
			/// Constructor
			/// </summary>
			internal Result()
			{
				this.Deletes = new List<ApiFile>();
				this.Adds = new List<string>();
				this.Changes = new List<string>();
			}

			/// <summary>
			/// List of files to remove
			/// </summary>
			public List<ApiFile> Deletes { get; set; }

			/// <summary>
			/// List of files to add
			/// </summary>
			public List<string> Adds { get; set; }

			/// <summary>
			///
			/// List of changed files
			/// </summary>
			public List<string> Changes { get; set; }


			/// <summary>
			/// Get a list over all files to add.
			/// </summary>
			/// <returns></returns>
			public List<string> GetAllFiles()
			{
				List<string> result = new List<string>(this.Adds);
				result.AddRange(Changes);
				return result;
			}
		}
	}
}
