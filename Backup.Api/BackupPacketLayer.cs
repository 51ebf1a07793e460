/*
 * Maintains one backup file laid out as a 9-byte header, a packet section and a trailing copy of
 * the index file. The constructor either creates the file with a zeroed header or reopens it,
 * reads the stored index offset and positions the stream there, so new packets overwrite the old
 * index copy. Dispose appends the current index after the packets and rewrites the header.
 */
using System;
using System.Text;
using System.IO;

namespace Backup.Api
{
	/// <summary>
	/// Base class for backup implementation
	/// </summary>
	public class BackupPacketLayer : IDisposable
	{
		/// <summary>
		/// <see cref="Indexer"/>
		/// </summary>
		public Indexer Index { get; private set; }

		/// <summary>
		/// Stream conteating backup packets. Pols can not write to this stream.
		/// </summary>
		protected FileStream BackupStream { get; private set; }
		/// <summary>
		/// Filename of backup
		/// </summary>
		public string Filename { get; private set; }

		protected BackupPacketLayer(string filename, bool createNew = true, string password = null)
		{
			this.Filename = filename;
			
			if (createNew)
			{
				// New archive: byte 0 (password flag) and bytes 1 to 8 (index offset) are written
				// as zeros and filled in by Dispose.
				this.Index = Indexer.CreateIndex(filename, password);
				this.BackupStream = File.Create(this.Filename);
				this.BackupStream.WriteByte(0);
				BackupStream.Write(new byte[8], 0, 8);
			}
			else
			{


				this.Index = Indexer.OpenIndex(filename, false, password);

				try
				{

					this.BackupStream = File.Open(this.Filename, FileMode.Open, FileAccess.ReadWrite);

				}
				catch(IOException io)
				{
					// The index is closed before throwing because the constructor fails and
					// Dispose will never run.
					this.Index.Dispose();
					throw new BackupInUseException(filename,io);
				}

				byte[] locationBuffer = new byte[8];
				// Reads the offset, then zeroes it on disk while the archive is open. Example:
				// offset 5000 puts the stream at 5000; a zero offset puts it at the end of the
				// file.
				this.BackupStream.Position = 1;
				this.BackupStream.Read(locationBuffer, 0, 8);
				this.BackupStream.Position = 1;
				BackupStream.Write(new byte[8], 0, 8);
				long location = BitConverter.ToInt64(locationBuffer, 0);
				if (location == 0)
				{
					location = BackupStream.Length;
				}
				BackupStream.Position = location;
			}

		}

		protected object m_packetLock = new object();


		protected BackupFile getPacket(BackupFile file, int filePartsCount)
		{

			file.Id = this.Index.AddFile(file, filePartsCount);
			return file;
		}

		public virtual void Dispose()
		{
			if (!this.Index.ReadOnly)
			{
				this.BackupStream.Flush(true);
				// Read before Index.Dispose, which the header flag written below depends on.
				bool isProtected = (!string.IsNullOrWhiteSpace(Index.Password));
				this.Index.Dispose();
				using (FileStream stream = File.OpenRead(this.Index.Location))
				{
					long packetSectionLocation = this.BackupStream.Position;

					byte[] buffer = new byte[1024];
					int read = stream.Read(buffer, 0, buffer.Length);
					while (read > 0)
					{
						this.BackupStream.Write(buffer, 0, read);
						read = stream.Read(buffer, 0, buffer.Length);
					}
					this.BackupStream.Position = 0;
					if (isProtected)
					{
						this.BackupStream.WriteByte(1);
					}
					else
					{
						this.BackupStream.WriteByte(0);
					}

					// Header: flag byte 1 when a password is set, then the position where the
					// index copy begins.
					this.BackupStream.Write(BitConverter.GetBytes(packetSectionLocation), 0, 8);

				}
			}
			this.BackupStream.Flush(true);
			this.BackupStream.Close();
			this.BackupStream.Dispose();
			File.Delete(string.Format("{0}.error", this.Index.Location));
			File.Delete(this.Index.Location);
		}



	}
}
