/*
 * Writes files into the archive as compressed and optionally encrypted blocks, batched through a
 * shared 64 MiB write buffer. Worker threads run AddFile, which registers the file in the index on
 * a pool thread while getBlock reads, compresses and encrypts each block. append copies the blocks
 * into the buffer, and flush hands a full buffer to a pool worker that writes it to BackupStream
 * and records each block's absolute position in the index. Write failures are stored in
 * m_exception and rethrown once at the end of a batch or in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backup.Api.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Timers;
namespace Backup.Api
{
	public class Backuper : BackupPacketLayer, IDisposable
	{

		/// <summary>
		/// Create backup archive
		/// </summary>
		/// <param name="filename">Backup filename</param>
		/// <param name="password">Password, optional</param>
		/// <returns></returns>
		public static Backuper Create(string filename, string password = null)
		{
			// createNew = true makes the base constructor create a new index and overwrite the
			// file with a fresh header.
			return new Backuper(filename, true, password);
		}

		/// <summary>
		/// Open backup archive
		/// </summary>
		/// <param name="filename">Backup filename</param>
		/// <param name="password">Password, optional</param>
		/// <returns></returns>
		public static Backuper Open(string filename, string password = null)
		{
			// Reopens an existing archive; new blocks are written from the stored index offset,
			// over the old index copy.
			return new Backuper(filename, false, password);
		}


        /// <summary>
        /// Paths and errors of files skipped by AddFile; additions are guarded by m_errorLock
        /// because several workers can fail at once.
        /// </summary>
        private List<KeyValuePair<string, Exception>> m_notbackuped;
        /// <summary>
        /// List of files not backuped
        /// </summary>
        public List<KeyValuePair<string, Exception>> NotBackuped
        {
            get { return m_notbackuped; }
            private set { m_notbackuped = value; }
        }

        /// <summary>
        /// Last exception raised while writing to the backup stream
        /// </summary>
        public Exception WriteException
        {
            get { return m_exception; }
        }



        private Backuper(string filename, bool createNew, string password = null)
            : base(filename, createNew, password)
        {
            this.CompressionLevel = Api.CompressionLevels.Normal;
            this.NotBackuped = new List<KeyValuePair<string, Exception>>();
			// Every 30 seconds the index transaction is committed and a new one begun; exceptions
			// are ignored so the timer keeps firing.
			m_timer.Elapsed += (o, ee) =>
			{ try { this.Index.CommitAndBeginTransaction(); } catch { } };
			m_timer.Enabled = true;
        }
 

        /// <summary>
        /// 64 MiB (64 × 1024 × 1024 bytes), the capacity of each write buffer handed to flush.
        /// </summary>
        private static long WRITE_BUFFER_SIZE = 67108864L;

 

     

       
        private CompressionLevels m_compresion;
        /// <summary>
        /// Gets or sets compressionLevel for new files
        /// </summary>
        public CompressionLevels CompressionLevel
        {
            get { return m_compresion; }
            set { m_compresion = value; }
        }



		/// <summary>
		/// Add files to backup archive
		/// </summary>
		/// <param name="files"></param>
		/// <param name="threadCount">Number of worker threads. (large number mean faster, but more memory)</param>
		public void AddFiles(BackupFile[] files, int threadCount = 3)
		{
			StatusHandler status = new StatusHandler(TimeSpan.FromSeconds(1));
			this.AddFiles(files, status, threadCount);
		}


		/// <summary>
		/// Add files to backup archive aynchronous
		/// </summary>
		/// <param name="files"></param>
		/// <param name="status"></param>
		/// <param name="threadCount">Number of worker threads. (large number mean faster, but more memory)</param>
		public void AddFilesAsync(BackupFile[] files, StatusHandler status, int threadCount = 3, ErrorHandler errorHandler = null)
		{
			// Runs on a pool thread. On failure the completion at the end of _Addfiles is never
			// reached, so the error handler is called and status is completed here.
			ThreadPool.QueueUserWorkItem(o =>
			{
				try
				{
					AddFiles(files, status, threadCount);
				}
				catch (Exception e)
				{
					if (errorHandler != null)
						errorHandler(this, e);
					status.Complete();
				}
			});
		}

        /// <summary>
        /// Add files to backup archive
        /// </summary>
        /// <param name="files"></param>
        /// <param name="threadCount">Number of worker threads. (large number mean faster, but more memory)</param>
        public void AddFiles(BackupFile[] files, StatusHandler status, int threadCount = 3)
        {

            this._Addfiles(files,status,threadCount);
          
        }

        private void _Addfiles(BackupFile[] files, StatusHandler status, int threadCount = 3)
        {

            // Clears the previous batch's error state so that a new error is reported once for
            // this batch.
            this.m_exception = null;
            this.m_errorReported = false;
            // m_indexLock keeps another batch or Dispose from starting until this batch, including
            // its last write, has finished.
            lock (m_indexLock)
            {

                status.SetCount(files.Length);
                status.SetValue(0);
                status.Start();
                ParallelOptions po = new ParallelOptions();
                po.MaxDegreeOfParallelism = threadCount;


                // At most threadCount files are added at once; after Dispose(true) sets cancelAll,
                // the remaining files are skipped and not counted.
                Parallel.ForEach<BackupFile>(files, po, file =>
                {
                    if (!cancelAll)
                    {
                        this.AddFile(file);
                        lock (status) status.SetValue(status.Value + 1);
                    }
                });
	// Hands the partly filled buffer to a write worker so the batch's last blocks reach the file.
	BeginFlush();
	
                // BeginFlush returns once the write worker holds m_writeLock, so taking the lock
                // here waits for that write and its index entries before checking for errors.
                lock (m_writeLock)
                {
                    CheckBackupInError();
                }
                status.Complete();
            }
        }
		


		/// <summary>
		/// Delegate for errorHanler
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public delegate void ErrorHandler(object sender, Exception e);


		/// <summary>
		/// Start add from queuestream. This method will return imidiatly.
		/// </summary>
		/// <param name="queueStream"></param>
		/// <param name="readyHandler"></param>
		/// <param name="errorHandler"></param>
		/// <param name="threadCount"></param>
		public void StartAddFilesFromQueueStream(QueueStream<BackupFile> queueStream, EventHandler readyHandler, ErrorHandler errorHandler, int threadCount = 3)
		{
			// Follows the same sequence as _Addfiles, but files come from the queue until Dequeue
			// returns false, and results go to the handlers instead of being thrown.
			ThreadPool.QueueUserWorkItem(o =>
			{
				this.m_exception = null;
                this.m_errorReported = false;				
				lock (this.m_indexLock)
				{
					try
					{
						Exception workerException = null;
						Parallel.For(0, threadCount, worker =>
						{
							try
							{
								BackupFile file;
								while (queueStream.Dequeue(out file) && (workerException == null && m_exception == null))
								{
									this.AddFile(file);

								}
							}
							catch (Exception e)
							{
								// Only one worker exception is kept; if several workers fail, the
								// last assignment wins, and it is rethrown after all workers end.
								workerException = e;
							}
						});
						if (workerException != null)
						{
							throw workerException;
						}
	BeginFlush();
	
						lock (m_writeLock)
						{

							CheckBackupInError();
						}

						// Called on a separate pool thread so this work item can release
						// m_indexLock without waiting for the handler.
						ThreadPool.QueueUserWorkItem(q =>
						{
							readyHandler(this, null);
						});
					}
					catch (Exception e)
					{
						ThreadPool.QueueUserWorkItem(q =>
						{
							errorHandler(this, e);
						});

					}
				}
			});
		}
        

        /// <summary>
        /// Current write buffer. append fills it from m_wbufferOffset and records each block in
        /// m_pendingParts, and all three are replaced together when the buffer goes to flush.
        /// </summary>
        byte[] m_wbuffer = new byte[WRITE_BUFFER_SIZE];
        int m_wbufferOffset = 0;
        List<PendingPart> m_pendingParts = new List<PendingPart>();
        /// <summary>
        /// A write worker holds m_writeLock for the whole stream write and index update.
        /// packetWriteLock guards the buffer, its offset and the pending list.
        /// </summary>
        object m_writeLock = new object();
        object m_indexLock = new object();
        object packetWriteLock = new object();
        object m_errorLock = new object();
		/// <summary>
		/// Guards m_workerCount, the number of flushes started but not finished, which Dispose
		/// waits to reach zero.
		/// </summary>
		object m_workerLock = new object();
		/// <summary>
		/// Starts signaled. flush takes it before queuing a worker, and the worker releases it only
		/// after acquiring m_writeLock, so buffers are written in flush order.
		/// </summary>
		AutoResetEvent m_flushGate = new AutoResetEvent(true);
		SnappyCodec m_snappy = new SnappyCodec();
		IByteCodec m_aes;
		/// <summary>
		/// True from the start of a flush until its worker has written the buffer; getBlock raises
		/// reader priority only while this is false.
		/// </summary>
		bool m_flushing;
		bool m_errorReported;

		/// <summary>
		/// Swaps the buffer under packetWriteLock so no append can add to it while it is being
		/// handed over; this runs even when the buffer is empty.
		/// </summary>
		public void BeginFlush()
		{
			lock (packetWriteLock)
			{
				flush(m_wbuffer, m_wbufferOffset, m_pendingParts);
				m_wbuffer = new byte[WRITE_BUFFER_SIZE];
				m_wbufferOffset = 0;
				m_pendingParts = new List<PendingPart>();
			}
		}
        /// <summary>
        /// m_errorReported makes a stored error throw only once; later checks pass until a new
        /// batch resets both fields.
        /// </summary>
        private void CheckBackupInError()
        {

            if (m_exception != null && !m_errorReported)
            {
                m_errorReported = true;
                throw m_exception;

            }
        }

        /// <summary>
        /// Add file to backup archive
        /// </summary>
        /// <param name="file"></param>
        public void AddFile(BackupFile file)
        {
            // createParts marks a non-empty file, and filePartAdded is true only during the first
            // getBlock. Together they decide in the catch whether an error is rethrown or
            // recorded.
            bool createParts = false;
            bool filePartAdded = false;
            try
            {
                using (FileStream stream = File.OpenRead(file.Path))
                {
                    file.Length = stream.Length;
                    int partCount = 0;
                    int totalParts = 0;
                    if (file.Length != 0)
                    {
                        // Example: a file of 2.5 × MaxBlockSize gives 2 + 1 = 3 blocks. A file of
                        // exactly 2 × MaxBlockSize also gives 3, though only 2 are read; the check
                        // after the loop corrects this.
                        totalParts = ((int)((float)file.Length / Constants.MaxBlockSize)) + 1;
                        createParts = true;
                        ICompression compressionMethod = null;

                        // Only Normal selects a codec (Snappy); any other level stores blocks
                        // uncompressed.
                        switch (this.CompressionLevel)
                        {

                            case CompressionLevels.Normal:
                                compressionMethod = this.m_snappy;
                                break;
                            default:

                                break;
                        }

                        ManualResetEvent mre = new ManualResetEvent(false);

                        try
                        {
                            Exception packetException = null;
                          
                            #region Backup
                            // Registering the file sets file.Id and runs while the first block is
                            // read; the wait below ensures file.Id is set before any block is
                            // appended.
                            ThreadPool.QueueUserWorkItem(q =>
                            {
                                try
                                {
                                    getPacket(file, totalParts);

                                }
                                catch (Exception e)
                                {
                                    packetException = e;
                                    mre.Set();
                                    return;
                                }
                                mre.Set();
                            });
                            #endregion

                            CompressionMode compressionMode = CompressionMode.None;
                            bool compressed;
							filePartAdded = true;
                            byte[] data = getBlock(stream, compressionMethod, out compressed);
							filePartAdded = false;
                            mre.WaitOne();
                            if (packetException != null)
                            {
								throw packetException;
							}

                            while (data.Length != 0)
                            {
                                #region  Set compression Method
                                // The mode describes compression before encryption; a block that
                                // did not shrink when compressed is marked None.
                                if (compressed)
                                {
                                    if (compressionMethod is GZipCodec)
                                    {
                                        compressionMode = CompressionMode.GZip;
                                    }
                                    else if (compressionMethod is QuickLzCodec)
                                    {
                                        compressionMode = CompressionMode.QuickLZ;
                                    }
                                    else if (compressionMethod is SnappyCodec)
                                    {
                                        compressionMode = CompressionMode.Snappy;
                                    }
                                    else
                                    {
                                        compressionMode = CompressionMode.None;
                                    }
                                }
                                else
                                {
                                    compressionMode = CompressionMode.None;
                                }

                                #endregion

                                partCount += 1;
                                // The block joins the shared buffer tagged with the file id; its
                                // file position is known only when the buffer is written.
                                append(file.Id, this.BackupStream, data, data.Length, compressionMode);

                                data = getBlock(stream, compressionMethod, out compressed);
                             
                           

                            }
                            data = null;

                        }
                        finally
                        {
                            if (mre != null)
                            {
                                mre.Dispose();
                            }
                        }



                    }
                    else
                    {
                        getPacket(file, totalParts);
                    }
                    // Stores the real count when the estimate was off, e.g. 2 read against 3
                    // estimated; for an empty file both counts are 0.
                    if (partCount != totalParts)
                    {
                        this.Index.SetFilePartCount(file.Id, partCount);
                    }

                }
            }
            catch (Exception e)
            {
                // Errors from a non-empty file are rethrown, except those raised during the first
                // getBlock. Those errors, and errors from opening the file or from empty files,
                // fall through to be recorded.
                if (createParts && !filePartAdded)
                {
                    throw e;
                }
                // A missing file, or one that no longer exists, is dropped without being recorded.
                if (!(e is FileNotFoundException) && File.Exists(file.Path))
                {
                    lock (m_errorLock)
                    {
                        this.NotBackuped.Add(new KeyValuePair<string, Exception>(file.Path, e));
                    }

                }


            }
			file = null;
        }

        /// <summary>
        /// Reads at most MaxBlockSize bytes from the current position and returns them compressed,
        /// then encrypted. An empty array means end of data, and compressed tells whether the codec
        /// output was kept.
        /// </summary>
        private byte[] getBlock(Stream stream, ICompression compressionMethod, out bool compressed)
        {
            byte[] result = null;
            int partLength = Constants.MaxBlockSize;
            long lenghtLeft = stream.Length - stream.Position;
            if (lenghtLeft > partLength)
            {
                lenghtLeft = partLength;
            }

            byte[] uncompressedStreamData = new byte[lenghtLeft];
            int readen = stream.Read(uncompressedStreamData, 0, uncompressedStreamData.Length);
            if (readen > 0)
            {
                bool elavate;                
                    // Readers run at AboveNormal priority only while no flush is running, and are
                    // restored to Normal before returning.
                    if (!this.m_flushing)
                    {
                        Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
                        elavate = true;
                    }
                    else
                    {
                        elavate = false;
                    }


                    #region CopyBuffer
                    // A short read is trimmed so the codec and the stored length cover only the
                    // bytes actually read.
                    if (readen < uncompressedStreamData.Length)
                    {
                        byte[] temp = new byte[readen];
                        Buffer.BlockCopy(uncompressedStreamData, 0, temp, 0, readen);
                        uncompressedStreamData = temp;
                    }
                    #endregion

                    if (compressionMethod != null)
                    {
                        byte[] compressedData = compressionMethod.Compress(uncompressedStreamData);
                        // Codec output is kept only when strictly smaller; 1000 bytes that
                        // compress to 1000 or more are stored as read.
                        if (compressedData.Length < uncompressedStreamData.Length)
                        {
                            compressed = true;
                            result = compressedData;
                        }
                        else
                        {
                            compressed = false;
                            result = uncompressedStreamData;
                        }
                        compressedData = null;
                    }
                    else
                    {
                        compressed = false;
                        result = uncompressedStreamData;
                    }
                    uncompressedStreamData = null;


                    if (this.Index.IsProtected)
                    {
                        // Double-checked creation so that concurrent workers share one cipher,
                        // using m_errorLock as the lock.
                        if (m_aes == null)
                        {
                            lock (m_errorLock)
                            {
                                if (m_aes == null)
                                {
                                    m_aes = new PasswordCipher(this.Index.Password);
                                }
                            }
                        }

                        if (result.Length != 0)
                        {
                            result = m_aes.Encode(result);
                        }

                    }
                    if (elavate)
                    {
                        Thread.CurrentThread.Priority = ThreadPriority.Normal;
                    }
                    return result;


                
            }
            else
            {
                uncompressedStreamData = null;
                compressed = false;
                return new byte[0];
            }



        }

		/// <summary>
		/// When a block does not fit the remaining space, the current buffer goes to flush and a
		/// fresh one starts. Example: at offset 64 MiB − 100, a 500-byte block is copied to offset
		/// 0 of the new buffer.
		/// </summary>
		private void append(long fileId, Stream stream, byte[] data, int length, CompressionMode compression)
		{
			lock (packetWriteLock)
			{
				if (m_wbufferOffset + length > m_wbuffer.Length)
				{
					flush(m_wbuffer, m_wbufferOffset, m_pendingParts);
					m_wbuffer = new byte[WRITE_BUFFER_SIZE];
					m_wbufferOffset = 0;
					m_pendingParts = new List<PendingPart>();
				}
				Buffer.BlockCopy(data, 0, m_wbuffer, m_wbufferOffset, length);
				PendingPart part = new PendingPart();
				part.SetFileId(fileId);
				part.SetStartPosition(m_wbufferOffset);
				part.SetLength(length);
				part.SetCompression(compression);
				m_pendingParts.Add(part);
				m_wbufferOffset += length;
			}
			data = null;
		}

		/// <summary>
		/// Queues a pool worker that writes the first lenght bytes to BackupStream, then adds one
		/// index entry per pending part; flush returns once that worker holds m_writeLock.
		/// </summary>
		private void flush(byte[] buffer,int lenght,List<PendingPart> pendingParts)
		{
			using (AutoResetEvent areForStartPoint = new AutoResetEvent(false))
			{
				// A stored write error is thrown here, on the thread calling append or BeginFlush,
				// before another write starts.
				CheckBackupInError();
				lock (m_workerLock)
				{
					// Counted before queuing so that Dispose cannot see zero while this write is
					// pending.
					m_workerCount++;
				}
				m_flushing = true;
				// Waits until the previous flush's worker has taken m_writeLock, so a later buffer
				// cannot be written before an earlier one.
				m_flushGate.WaitOne();
						
					ThreadPool.QueueUserWorkItem(o =>
					{
						Thread.CurrentThread.Priority = ThreadPriority.Highest;
						long startpos = 0;
						lock (m_writeLock)
						{
							areForStartPoint.Set();
							m_flushGate.Set();
							try
							{
								startpos = BackupStream.Position;
								BackupStream.Write(buffer, 0, lenght);
								m_flushing = false;
								foreach (PendingPart part in pendingParts)
								{
									// Buffer offsets become absolute file positions. Example:
									// written at 1,000,000, a part at offset 4,096 with length
									// 2,000 is indexed from 1,004,096 to 1,006,096.
									long startPosition = startpos + part.GetStartPosition();
									Index.AddFileParts(part.GetFileId(), startPosition, startPosition + part.GetLength(), part.GetCompression());
								}
							}
							catch (Exception e)
							{
								// Kept for CheckBackupInError, since nothing waits on this pool
								// thread to receive a thrown error.
								m_exception = e;
							}
							lock (m_workerLock)
							{
								m_workerCount--;
							}
						}
						buffer = null;
					}
		
					);
				areForStartPoint.WaitOne();
			}
			
		}

        Exception m_exception;

        int m_workerCount;
        bool cancelAll = false;
        /// <summary>
        /// Runs once. Stops the commit timer, optionally cancels the remaining batch files, flushes
        /// buffered blocks and waits for every write worker. Then it rethrows an unreported write
        /// error or lets the base class append the index and close the file.
        /// </summary>
        public void Dispose(bool cancel)
		{
			if (!m_isDispose)
			{
				m_isDispose = true;
			m_timer.Enabled = false;
			m_timer.Dispose();
			this.cancelAll = cancel;
            // Waits for any running batch, which holds m_indexLock until it completes.
            lock (this.m_indexLock)
            {
                if (this.m_wbufferOffset > 0)
                {
                    this.BeginFlush();
                }

               

                // Spins until every queued write worker has written its buffer and index entries.
                bool waiting = true;
                while (waiting)
                {
                    lock (this.m_workerLock)
                    {
                        if (this.m_workerCount == 0)
                        {
                            waiting = false;
                        }
                    }
                }
                lock (this.m_writeLock)
				{
					CheckBackupInError();
					
					
                    base.Dispose();
                }
            }
			}
        }

        /// <summary>
        /// Disposes without cancelling, so a running batch finishes its files first.
        /// </summary>
        public override void Dispose()
        {
            this.Dispose(false);
        }

		 

       

		/// <summary>
		/// Set by the first Dispose call so that later calls do nothing.
		/// </summary>
		public bool m_isDispose = false;

		private System.Timers.Timer m_timer = new System.Timers.Timer(30 * 1000);

		/// <summary>
		/// One buffered block: the owner file id, the offset within the write buffer, the length
		/// and the compression mode. It becomes an index entry when the buffer is written.
		/// </summary>
		private sealed class PendingPart
		{
			private long m_fileId;
			private long m_startPosition;
			private long m_length;
			private CompressionMode m_compression;

			public long GetFileId() { return m_fileId; }
			public void SetFileId(long value) { m_fileId = value; }

			public long GetStartPosition() { return m_startPosition; }
			public void SetStartPosition(long value) { m_startPosition = value; }

			public long GetLength() { return m_length; }
			public void SetLength(long value) { m_length = value; }

			public CompressionMode GetCompression() { return m_compression; }
			public void SetCompression(CompressionMode value) { m_compression = value; }
		}
	}


}
