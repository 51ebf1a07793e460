/*
 * Keeps an SQLite index of a backup container: savesets (one per writing session), file rows and
 * the byte ranges of file parts inside the container. In the container, byte 0 is a password flag
 * and bytes 1 to 8 hold, through BitConverter, the offset where a copy of the index database
 * starts; ExtractIndex reads that header and Repair writes it. OpenIndex and CreateIndex build an
 * Indexer through OpenDb, which opens the connection, asks PasswordRequest for another password
 * when opening fails, and starts one long transaction. Writes run inside that transaction under a
 * shared lock and become durable only through CommitAndBeginTransaction or Dispose. Deletions are
 * stored as extra file rows with file_attr 1, and the query methods rebuild file lists by saveset
 * from the two kinds of row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using SQLWrapper;

namespace Backup.Api
{
    /// <summary>
    /// Instances come only from OpenIndex or CreateIndex, because the constructor is private. Each
    /// instance holds one connection and one open transaction, and its methods share them.
    /// </summary>
    public class Indexer : IDisposable
    {
        /// <summary>
        /// Path of the database file the connection was opened on: either the sidecar
        /// "{backup}.index" or a temporary extracted copy.
        /// </summary>
        private string _Location;
        private SqlWrapper _wrapper;
        /// <summary>
        /// Id of the saveset row inserted when the index is opened for writing. Files, deletion
        /// markers and file parts are stamped with it. A temporary read-only opening never sets it,
        /// so it stays 0.
        /// </summary>
        private long _currentSavesetId;
        /// <summary>
        /// Started in OpenDb, swapped in CommitAndBeginTransaction and committed in Dispose. All
        /// writes between two commits belong to it.
        /// </summary>
        private SqlTransaction _transaction;
        /// <summary>
        /// Serializes the writes with the commit-and-restart swap, so no command runs while the
        /// transaction is being replaced.
        /// </summary>
        private object _transactionLocker = new Object();
        /// <summary>
        /// True only when OpenIndex worked on a temporary extracted copy.
        /// </summary>
        private bool _readOnly;
        /// <summary>
        /// Starts as the caller's password and is replaced by whatever PasswordRequest returns
        /// after a failed open.
        /// </summary>
        private string _password;

        /// <summary>
        /// Shared by every instance and by the static Repair. It is called as (null, backup path,
        /// out cancel, attempt number, exception) and returns the next password to try. When no
        /// handler is set, a failed open throws BadBackupPasswordException.
        /// </summary>
        public static PasswordRequestEventHandler PasswordRequest;

        private Indexer()
        {
        }

        public string Location
        {
            get { return _Location; }
            set { _Location = value; }
        }

        public bool ReadOnly
        {
            get { return _readOnly; }
        }

        public string Password
        {
            get { return _password; }
        }

        /// <summary>
        /// Also true when the password came from PasswordRequest rather than from the caller.
        /// </summary>
        public bool IsProtected
        {
            get { return !string.IsNullOrEmpty(_password); }
        }

        /// <summary>
        /// Commits everything written so far and opens a fresh transaction, so callers can make
        /// progress durable without closing the index. The thread runs at highest priority during
        /// the swap and then gets its old priority back. It does nothing while no transaction
        /// exists.
        /// </summary>
        public void CommitAndBeginTransaction()
        {
            lock(_transactionLocker)
            {
                if (_transaction != null)
                {
                    ThreadPriority oldPrio = Thread.CurrentThread.Priority;
                    Thread.CurrentThread.Priority = ThreadPriority.Highest;
                    _transaction.Commit();
                    _transaction = _wrapper.BeginTransaction();
                    Thread.CurrentThread.Priority = oldPrio;
                }
            }
        }

        /// <summary>
        /// Empties temp_file, the table created from the temp_table.sql resource when the index is
        /// opened for writing.
        /// </summary>
        public void ClearTempFiles()
        {
            lock(_transactionLocker)
            {
                _wrapper.Exec(new SQLiteCommand("DELETE FROM temp_file"));
            }
        }

        /// <summary>
        /// The command is built outside the lock, and only its execution is serialized with other
        /// writes.
        /// </summary>
        public void AddTempFile(string path, string filename, DateTime filetime)
        {
            var cmd = new SQLiteCommand("INSERT INTO temp_file (path, filename, filetime) VALUES (@path, @filename, @filetime)");
            cmd.Parameters.Add("@path", DbType.String).Value = path;
            cmd.Parameters.Add("@filename", DbType.String).Value = filename;
            cmd.Parameters.Add("@filetime", DbType.DateTime).Value = filetime;
          lock (_transactionLocker)
            {
                _wrapper.Exec(cmd);
            }
        }
        
        /// <summary>
        /// Copies the embedded index out of a backup into indexFile. With header bytes 1 to 8
        /// decoding to 5000, everything from offset 5000 to the end of the file is copied in 1 KB
        /// chunks. An offset of 0 falls back to a sidecar "{backup}.index" file.
        /// </summary>
        public static void ExtractIndex(string backupFile, string indexFile)
        {
            using (var stream = File.OpenRead(backupFile))
            {
                byte[] pos = new byte[8];

                // read 8 bytes (index stream position)
                stream.Position = 1;
                stream.Read(pos, 0, 8);
                long indexPos = BitConverter.ToInt64(pos, 0);

                if (indexPos == 0)
                {
                    // Backup file is broken and doesn't contain an index storage
                    // But maybe we have the index file directly beside the backup?
                    string realIndexFile = string.Format("{0}.index", backupFile);
                    if(!File.Exists(realIndexFile))
                        throw new BackupBrokenAndIndexNotFoundException(backupFile);
                    // The comparison ignores case, so a file is never copied onto itself when
                    // indexFile is already the sidecar, as it is when OpenIndex writes to
                    // "{backup}.index".
                    if(realIndexFile.ToLower() != indexFile.ToLower())
                        File.Copy(realIndexFile, indexFile, true);
                }
                else
                {
                    // The index is taken to run to the end of the file, so reading stops only when
                    // Read returns 0.
                    stream.Position = indexPos;
                    byte[] buffer = new byte[1024];
                    int read = stream.Read(buffer, 0, buffer.Length);
                    using (var indexStream = File.Create(indexFile))
                    {
                        while (read > 0)
                        {
                            indexStream.Write(buffer, 0, read);
                            read = stream.Read(buffer, 0, buffer.Length);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the first byte is checked: any non-zero value counts as protected.
        /// </summary>
        public static bool HasPassword(string backupfile)
        {
            using (var stream = File.OpenRead(backupfile))
            {
                byte p = (byte)stream.ReadByte();
                return p != 0;
            }
        }

        /// <summary>
        /// Reports a backup as broken when both it and its "{0}.index" sidecar exist and the backup
        /// can be opened for writing. If the open throws, for example because another process holds
        /// the file, the result stays false.
        /// </summary>
        public static bool IsBrokenBackup(string filename)
        {
            bool broken = false;
            if (File.Exists(filename) && File.Exists(string.Format("{0}.index", filename)))
            {
                // Check it we can get write lock
                try
                {
                    // OpenWrite does not truncate, and the handle is closed at once, so this only
                    // probes for write access.
                    File.OpenWrite(filename).Close();
                    broken = true;
                }
                catch { }
            }

            return broken;
        }

        /// <summary>
        /// With createTempFile the index is extracted to a temporary file and opened read-only,
        /// with no new saveset. Otherwise it is extracted to the sidecar, a ".lastMod" snapshot is
        /// taken, the temp table is created and a new saveset row is inserted and committed.
        /// </summary>
        internal static Indexer OpenIndex(string backupFile, bool createTempFile, string password)
        {
            string indexFile = createTempFile ? Path.GetTempFileName() : string.Format("{0}.index", backupFile);
            ExtractIndex(backupFile, indexFile);

            Indexer indexer = OpenDb(indexFile, backupFile, password);

            if (!createTempFile)
            {
                // File.Copy without overwrite throws when the target exists, so any old snapshot
                // is deleted first. File.Delete does not throw for a missing file.
                File.Delete(string.Format("{0}.lastMod", backupFile));
                File.Copy(string.Format("{0}.index", backupFile), string.Format("{0}.lastMod", backupFile));
                using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Backup.Api.Resources.temp_table.sql")))
                    indexer._wrapper.Exec(new SQLiteCommand(reader.ReadToEnd()));
                // The two statements run as one command, and the scalar result is the rowid of the
                // new saveset, which becomes the id stamped on later writes.
                using (var cmd = new SQLiteCommand("INSERT INTO saveset (saveset_updated) VALUES (@updated); SELECT last_insert_rowid()"))
                {
                    // Saveset times are stored in UTC. The deleted-file and file-list queries
                    // compare them to pick the newest saveset.
                    cmd.Parameters.Add("@updated", DbType.DateTime).Value = DateTime.Now.ToUniversalTime();
                    indexer._currentSavesetId = indexer._wrapper.Exec<long>(cmd);
                }
                // Commits straight away, so the new saveset row and temp table survive even if
                // nothing else is written.
                indexer.CommitAndBeginTransaction();
            }
            indexer._readOnly = createTempFile;

            return indexer;
        }

        /// <summary>
        /// Compares the count of all parts with the count whose compression is 1 or lower. It
        /// returns true when at least one part has a higher compression value, and false for an
        /// empty table.
        /// </summary>
        private static bool HasUncompressedFileParts(SqlWrapper wrapper)
        {
            long allfp = wrapper.Exec<long>(new SQLiteCommand("SELECT COUNT(*) FROM file_parts"));
            long notdone = wrapper.Exec<long>(new SQLiteCommand("SELECT COUNT(*) FROM file_parts WHERE compression <= 1"), delegate (IDataReader rdr)
            {
                return rdr.IsDBNull(0) ? 0L : rdr.GetInt64(0);
            })[0];

            return allfp != notdone;
        }

        /// <summary>
        /// Sets all to the number of parts and done to the number with compression above 1. It
        /// returns true while some part is not yet above 1: 10 parts with 7 done gives true, 10
        /// with 10 done gives false, and 0 parts gives false.
        /// </summary>
        private static bool TryGetCompressionProgress(SqlWrapper wrapper, out long all, out long done)
        {
            all = wrapper.Exec<long>(new SQLiteCommand("SELECT COUNT(*) FROM file_parts"));
            done = wrapper.Exec<long>(new SQLiteCommand("SELECT COUNT(*) FROM file_parts WHERE compression > 1"), delegate (IDataReader rdr)
            {
                return rdr.IsDBNull(0) ? 0L : rdr.GetInt64(0);
            })[0];

            return all != done;
        }
        
        /// <summary>
        /// Progress callback for Repair. It gets the value computed by the reporting thread and the
        /// initial difference between done and total.
        /// </summary>
        public delegate void RepairStatus(long offset, long count);
        /// <summary>
        /// Reopens a leftover sidecar index, retrying with passwords from PasswordRequest. It
        /// corrects file parts still marked with compression 1 or lower, appends the index to the
        /// end of the backup and writes its offset into header bytes 1 to 8. Finally it deletes the
        /// sidecar and its ".backup" copy. A cancelled password prompt returns without touching the
        /// backup.
        /// </summary>
        public static void Repair(string backupFile, RepairStatus statusDelegate = null)
        {
            // The backup stays open for reading and writing during the whole repair, and the index
            // is later appended through this same stream.
            using (var backup = File.Open(backupFile, FileMode.Open, FileAccess.ReadWrite))
            {
                string indexFile = string.Format("{0}.index", backupFile);
                SqlWrapper wrapper = null;
                bool cancel = false;
                string password = null;
                int passCounter = 0;
                do
                {
                    try
                    {
                        wrapper = string.IsNullOrEmpty(password) ?
                            new SqlWrapper(new SQLiteConnection(string.Format("Data Source={0}", indexFile))) :
                            new SqlWrapper(new SQLiteConnection(string.Format("Data Source={0};Password={1}", indexFile, password)));
                        wrapper.Open();
                    }
                    catch (System.BadImageFormatException)
                    {
                        // Index file is broken and has to be overwritten, so move the index backup over the index file and try to open again
                        wrapper = null;
                        // Without a ".index.backup" copy there is nothing to restore from, so the
                        // repair gives up.
                        if (!File.Exists(string.Format("{0}.backup", indexFile)))
                            throw new BackupBrokenAndIndexNotFoundException(backupFile);
                        File.Delete(indexFile);
                        File.Move(string.Format("{0}.backup", indexFile), indexFile);
                    }
                    catch(Exception ex)
                    {
                        // Unlike OpenDb, cancelling here ends the loop and the method returns
                        // quietly at the null check below.
                        if (PasswordRequest == null)
                            throw new BadBackupPasswordException(backupFile, ex);
                        password = PasswordRequest(null, backupFile, out cancel, passCounter, ex);
                        passCounter++;
                        wrapper = null;
                    }
                } while (wrapper == null && !cancel);
                if (wrapper == null)
                    return;

                // total and done are shared with the progress thread and updated under dataLocker.
                long total = 0;
                long done = 0;
                object dataLocker = new object();

                if (TryGetCompressionProgress(wrapper, out total, out done))
                {
                    // The fixes run in their own transaction, committed after every 100 repaired
                    // files and once at the end.
                    SqlTransaction transaction = wrapper.BeginTransaction();

                    bool threadRunning = true;
                    // delta is zero or negative. With total 10 and done 7 it is -3; once done
                    // reaches 9, the thread computes -3 - (9 - 10) = -2 and reports (-2, -3).
                    long delta = done - total;
                    AutoResetEvent rs = new AutoResetEvent(false);
                    // The reporting thread runs at lowest priority and reports once a second. Its
                    // loop body runs before threadRunning is checked, so at least one report is
                    // made. It signals rs when it stops.
                    ThreadPool.QueueUserWorkItem(delegate(object o)
                    {
                        Thread.CurrentThread.Priority = ThreadPriority.Lowest;
                        do
                        {
                            Thread.Sleep(1000);
                            lock (dataLocker)
                            {
                                long oneMore = delta - (done - total);
                                if (statusDelegate != null)
                                    statusDelegate(oneMore, delta);
                            }
                        }
                        while (threadRunning);
                        rs.Set();
                    });

                    // First pass: every file id that has a part with compression 1 or lower is
                    // fixed. An id with several such parts comes back once per part.
                    foreach (long id in wrapper.Exec<long>(new SQLiteCommand("SELECT file_id FROM file_parts WHERE compression <= 1"),
                        SqlWrapper.GetInt64))
                    {
                        processFilePart(wrapper, id);
                    }
                    if (HasUncompressedFileParts(wrapper))
                    {
                        // Second pass over the non-deletion rows. A null length becomes -1, which
                        // never equals a sum of part sizes.
                        KeyValuePair<long, long>[] existingBlocks = wrapper.Exec<KeyValuePair<long, long>>(new SQLiteCommand("SELECT file_id, length FROM files WHERE file_attr = 0 ORDER BY file_id"), 
                            delegate(IDataReader rdr)
                        {
                            return new KeyValuePair<long, long>(rdr.GetInt64(rdr.GetOrdinal("file_id")),
                                rdr.IsDBNull(rdr.GetOrdinal("length")) ? -1 : rdr.GetInt64(rdr.GetOrdinal("length")));
                        });
                        // Counts down the repaired files so the transaction is committed every 100
                        // of them.
                        int counter = 100;
                        foreach (KeyValuePair<long, long> kp in existingBlocks)
                        {
                            // Sums the part spans of the file and compares the sum with the
                            // recorded length. A mismatch means the file's parts are fixed again.
                            SQLiteCommand fileBlockSizeCmd = new SQLiteCommand("SELECT SUM(end_pos - start_pos) FROM file_parts WHERE file_id = @id");
                            fileBlockSizeCmd.Parameters.Add("@id", DbType.Int64).Value = kp.Key;

                            if (wrapper.Exec<long>(fileBlockSizeCmd) != kp.Value)
                            {
                                processFilePart(wrapper, kp.Key);
                                bool gotData = true;
                                // Progress is recomputed under the lock so the reporting thread
                                // never sees half-updated values. The pass stops once every part
                                // is above compression 1.
                                lock (dataLocker)
                                    gotData = TryGetCompressionProgress(wrapper, out total, out done);
                                if (!gotData)
                                    break;
                                counter--;
                                if (counter <= 0)
                                {
                                    counter = 100;
                                    transaction.Commit();
                                    transaction = wrapper.BeginTransaction();
                                }
                            }
                        }
                    }
                    // Stops the reporter and waits for its last report before committing. The
                    // branch therefore takes at least about a second.
                    threadRunning = false;
                    rs.WaitOne();
                    transaction.Commit();
                }

                // The connection is closed and disposed before the database file is read as raw
                // bytes.
                wrapper.Close();
                wrapper.Connection().Dispose();

                using (var indexStream = File.OpenRead(indexFile))
                {
                    // Appends at the end and leaves any older embedded index in place. With a
                    // backup length of 1,000,000, the index is written from that offset and bytes
                    // 1 to 8 are set to 1,000,000.
                    backup.Position = backup.Length;
                    long indexPos = backup.Position;

                    byte[] buffer = new byte[1024];
                    int read = indexStream.Read(buffer, 0, buffer.Length);
                    while (read > 0)
                    {
                        backup.Write(buffer, 0, read);
                        read = indexStream.Read(buffer, 0, buffer.Length);
                    }
                    backup.Position = 1;
                    backup.Write(BitConverter.GetBytes(indexPos), 0, 8);
                }

                // On an IOException the delete is retried once after three seconds. A second
                // failure propagates.
                try
                {
                    File.Delete(indexFile);
                }
                catch(IOException)
                {
                    Thread.Sleep(3000);
                    File.Delete(indexFile);
                }
                File.Delete(string.Format("{0}.backup", indexFile));
            }
             
        }

        /// <summary>
        /// For one file, start_pos of its lowest-rowid part with compression 1 or lower is set to
        /// the largest end_pos among its parts above 1. Then every such part is set to compression
        /// 0. For example, finished parts ending at 4096 make the first unfinished part start at
        /// 4096.
        /// </summary>
        private static void processFilePart(SqlWrapper wrapper, long id)
        {
            SQLiteCommand startEndFix = new SQLiteCommand("UPDATE file_parts SET start_pos = (SELECT MAX(end_pos) FROM file_parts WHERE file_id = @id AND compression > 1) WHERE file_parts.rowid = (SELECT MIN(file_parts.rowid) FROM file_parts WHERE file_id = @id AND compression <= 1)");
            startEndFix.Parameters.Add("@id", DbType.Int64).Value = id;
            SQLiteCommand compressionFix = new SQLiteCommand("UPDATE file_parts SET compression = 0 WHERE file_id = @id AND compression <= 1");
            compressionFix.Parameters.Add("@id", DbType.Int64).Value = id;
            wrapper.Exec(startEndFix);
            wrapper.Exec(compressionFix);
        }

        /// <summary>
        /// Throws away any existing sidecar and builds a fresh index for writing. The temp table is
        /// committed at once, but the first saveset row stays in the open transaction until the
        /// next commit or Dispose.
        /// </summary>
        internal static Indexer CreateIndex(string backupFile, string password)
        {
            File.Delete(string.Format("{0}.index", backupFile));
            Indexer indexer = OpenDb(string.Format("{0}.index", backupFile), backupFile, password);

            using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Backup.Api.Resources.temp_table.sql")))
                indexer._wrapper.Exec(new SQLiteCommand(reader.ReadToEnd()));
            indexer.CommitAndBeginTransaction();

            using (var cmd = new SQLiteCommand("INSERT INTO saveset (saveset_updated) VALUES (@updated); SELECT last_insert_rowid()"))
            {
                cmd.Parameters.Add("@updated", DbType.DateTime).Value = DateTime.Now.ToUniversalTime();
                indexer._currentSavesetId = indexer._wrapper.Exec<long>(cmd);
            }
            indexer._readOnly = false;

            return indexer;
        }

        /// <summary>
        /// Opens the connection with a 60-second default timeout. On any failure it asks
        /// PasswordRequest for a new password; it throws BadBackupPasswordException when no handler
        /// is set and CancelOpeningException when the user cancels. It then turns off synchronous
        /// writes and begins the long-lived transaction.
        /// </summary>
        private static Indexer OpenDb(string indexFile, string file, string password)
        {
            Indexer indexer = new Indexer();
            indexer.Location = indexFile;
            indexer._password = password;
            bool cancel = false;
            int tryCounter = 0;
            do
            {
                try
                {
                    indexer._wrapper = string.IsNullOrEmpty(indexer._password) ?
                        new SqlWrapper(new SQLiteConnection(string.Format("Data Source={0};Default Timeout={1}", indexFile, 60))) : 
                        new SqlWrapper(new SQLiteConnection(string.Format("Data Source={0};Password={1};Default Timeout={2}", indexFile, indexer._password, 60)));
                    indexer._wrapper.Open();
                }
                catch(Exception ex)
                {
                    if (PasswordRequest == null)
                        throw new BadBackupPasswordException(file, ex);
                    indexer._password = PasswordRequest(null, file, out cancel, tryCounter, ex);
                    tryCounter++;
                    indexer._wrapper = null;
                    if (cancel)
                        throw new CancelOpeningException(file);
                }
            } while (indexer._wrapper == null && !cancel);
            // With synchronous = 0, SQLite does not wait for data to reach the disk on commit.
            // This speeds up writes, and the backup is later repaired from the ".backup" copy or
            // re-extracted.
            indexer._wrapper.Exec(new SQLiteCommand("PRAGMA synchronous = 0"));
            indexer._transaction = indexer._wrapper.BeginTransaction();
            return indexer;
        }

        /// <summary>
        /// Overwrites the part counter stored on a file row. It has no effect if the id does not
        /// exist.
        /// </summary>
        public void SetFilePartCount(long fileId, int count)
        {
            using(var cmd = new SQLiteCommand("UPDATE files SET file_part_counter = @count WHERE file_id = @id"))
            {
                cmd.Parameters.Add("@count", DbType.Int32).Value = count;
                cmd.Parameters.Add("@id", DbType.Int64).Value = fileId;
                lock (_transactionLocker)
                    _wrapper.Exec(cmd);
            }
        }

        /// <summary>
        /// Splits the name with Path.GetFileName and Path.GetDirectoryName, which the name and path
        /// queries use as well. file_attr 0 marks a present file, and the new rowid is returned as
        /// the file id.
        /// </summary>
        public long AddFile(BackupFile file, int filePartsCount = 0)
        {
            using(var cmd = new SQLiteCommand("INSERT INTO files (file_name, directory, file_time, file_size, saveset_id, file_attr, file_part_counter) VALUES (@filename, @directory, @filetime, @filesize, @savesetid, 0, @partCounter); SELECT last_insert_rowid()"))
            {
                cmd.Parameters.Add("@filename", DbType.String).Value = Path.GetFileName(file.Name);
                cmd.Parameters.Add("@directory", DbType.String).Value = Path.GetDirectoryName(file.Name);
                cmd.Parameters.Add("@filetime", DbType.DateTime).Value = file.LastWriteTimeUtc;
                cmd.Parameters.Add("@filesize", DbType.Int64).Value = file.Length;
                cmd.Parameters.Add("@savesetid", DbType.Int64).Value = _currentSavesetId;
                cmd.Parameters.Add("@partCounter", DbType.Int32).Value = filePartsCount;

                lock (_transactionLocker)
                {
                    return _wrapper.Exec<long>(cmd);
                }
            }
        }

        public void DeleteFile(ApiFile file)
        {
            DeleteFile(file.Id);
        }

        /// <summary>
        /// Nothing is removed. A marker row with file_attr 1 and the same file_id is added under
        /// the current saveset, and GetDeleteIds and GetDeletedFiles read these markers.
        /// </summary>
        public void DeleteFile(long fileId)
        {
            using (var cmd = new SQLiteCommand("INSERT INTO files (file_attr, saveset_id, file_id) VALUES (1, @savesetid, @fileid)"))
            {
                cmd.Parameters.Add("@savesetid", DbType.Int64).Value = _currentSavesetId;
                cmd.Parameters.Add("@fileid", DbType.Int64).Value = fileId;

                lock (_transactionLocker)
                    _wrapper.Exec(cmd);
            }
        }

        public void DeleteFiles(List<ApiFile> files)
        {
            foreach (ApiFile file in files)
                DeleteFile(file);
        }

        public void DeleteFiles(List<long> fileIds)
        {
            foreach (long fileId in fileIds)
                DeleteFile(fileId);
        }

        /// <summary>
        /// Finds the newest saveset time that is not later than the given part's time. It returns
        /// the distinct ids of the deletion markers stored in the saveset or savesets with exactly
        /// that time, not the deletions accumulated over earlier ones.
        /// </summary>
        public long[] GetDeletedFiles(BackupPart backupPart)
        {
            using(var cmd = new SQLiteCommand("SELECT maxfile.file_id FROM saveset AS sv, files AS maxfile JOIN (SELECT MAX(s.saveset_updated) AS m FROM saveset AS s WHERE s.saveset_updated <= (SELECT saveset_updated FROM saveset WHERE saveset_id = @savesetid)) AS subq WHERE sv.saveset_id = maxfile.saveset_id AND sv.saveset_updated = subq.m AND maxfile.file_attr = 1 GROUP BY maxfile.file_id"))
            {
                cmd.Parameters.Add("@savesetid", DbType.Int32).Value = backupPart.Id;
                return _wrapper.Exec<long>(cmd, SqlWrapper.GetInt64);
            }
        }

        /// <summary>
        /// Parts come back in start_pos order, with compression read as a short and cast to
        /// CompressionMode.
        /// </summary>
        public FilePart[] GetFileParts(long fileId)
        {
            using(var cmd = new SQLiteCommand("SELECT * FROM file_parts WHERE file_id = @id ORDER BY start_pos"))
            {
                cmd.Parameters.Add("@id", DbType.Int64).Value = fileId;
                return _wrapper.Exec<FilePart>(cmd, delegate(IDataReader e)
                {
                    return new FilePart()
                    {
                        FileId = fileId,
                        StartPosition = e.GetInt64(e.GetOrdinal("start_pos")),
                        EndPosition = e.GetInt64(e.GetOrdinal("end_pos")),
                        Compression = (CompressionMode)e.GetInt16(e.GetOrdinal("compression"))
                    };
                });
            }
        }

        /// <summary>
        /// The insert runs on a pool thread. The caller waits only until that thread holds the
        /// lock, not until the row is written, so the write happens before any later locked
        /// operation gets the lock. REPLACE overwrites a row that would violate a uniqueness
        /// constraint.
        /// </summary>
        public void AddFileParts(long id, long start, long end, CompressionMode compression)
        {
            using (var e = new AutoResetEvent(false))
            {
                // 'mode' needs type 'short' for parameters
                short mode = (byte)compression;

                ThreadPool.QueueUserWorkItem(delegate(object o)
                {
                lock (_transactionLocker)
                {
                    e.Set();

                    using(var cmd = new SQLiteCommand("REPLACE INTO file_parts (file_id, start_pos, end_pos, compression, saveset_id) VALUES (@fileid, @start, @end, @compression, @savesetid)"))
                    {
                         cmd.Parameters.Add("@fileid", DbType.Int64).Value = id;
                         cmd.Parameters.Add("@start", DbType.Int64).Value = start;
                         cmd.Parameters.Add("@end", DbType.Int64).Value = end;
                         cmd.Parameters.Add("@compression", DbType.Int16).Value = mode;
                         cmd.Parameters.Add("@savesetid", DbType.Int64).Value = _currentSavesetId;

                        _wrapper.Exec(cmd);
                    }
                }
                });

                e.WaitOne();
            }
        }

        /// <summary>
        /// Same saveset choice as GetDeletedFiles, but it returns the present-file rows of that
        /// newest saveset up to the given part's time.
        /// </summary>
        public List<ApiFile> GetFiles(BackupPart backupPart)
        {
            using(var cmd = new SQLiteCommand("SELECT maxfile.file_id, maxfile.directory, maxfile.file_name, maxfile.file_time, maxfile.file_size FROM saveset AS sv, files AS maxfile JOIN (SELECT MAX(s.saveset_updated) AS m FROM saveset AS s WHERE s.saveset_updated <= (SELECT saveset_updated FROM saveset WHERE saveset_id = @savesetid)) AS subq WHERE sv.saveset_id = maxfile.saveset_id AND sv.saveset_updated = subq.m AND maxfile.file_attr = 0 GROUP BY maxfile.file_id"))
            {
                cmd.Parameters.Add("@savesetid", DbType.Int32).Value = backupPart.Id;
                return new List<ApiFile>(_wrapper.Exec<ApiFile>(cmd, createApiFile));
            }
        }

        /// <summary>
        /// Matches every non-deletion row with the same directory and file name across all
        /// savesets, using the same split as AddFile.
        /// </summary>
        public List<ApiFile> GetAllVersionsOfAFile(ApiFile file)
        {
            using(var cmd = new SQLiteCommand("SELECT flt.file_id, flt.directory, flt.file_name, flt.file_time, flt.file_size FROM files AS flt WHERE flt.file_attr = 0 AND flt.file_name = @filename AND flt.directory = @directory GROUP BY flt.file_id"))
            {
                cmd.Parameters.Add("@filename", DbType.String).Value = Path.GetFileName(file.Name);
                cmd.Parameters.Add("@directory", DbType.String).Value = Path.GetDirectoryName(file.Name);

                return new List<ApiFile>(_wrapper.Exec<ApiFile>(cmd, createApiFile));
            }
        }

        public List<ApiFile> GetAllFiles()
        {
            return new List<ApiFile>(_wrapper.Exec<ApiFile>(new SQLiteCommand("SELECT flt.file_id, flt.directory, flt.file_name, flt.file_time, flt.file_size FROM files AS flt WHERE flt.file_attr = 0 GROUP BY flt.file_id"), createApiFile));
        }

        /// <summary>
        /// Without endPart, it returns every deletion marker id from all savesets, with no
        /// grouping, so ids can repeat. With endPart, rows are limited to saveset ids up to
        /// endPart.Id and grouped by file_id. file_attr is then a bare column, so SQLite takes it
        /// from one of each group's rows.
        /// </summary>
        public List<long> GetDeleteIds(BackupPart endPart = null)
        {
            string sql;
            if (endPart == null)
                sql = "SELECT s.file_id FROM files as s WHERE s.file_attr = 1";            
            else
                sql = "SELECT file_id FROM (SELECT sub.file_id, sub.file_attr FROM (SELECT file_id, file_attr FROM files WHERE saveset_id <= @savesetid) AS sub GROUP BY sub.file_id) WHERE file_attr = 1";
            using (var cmd = new SQLiteCommand(sql))
            {
                if (endPart != null)
                    cmd.Parameters.Add("@savesetid", DbType.Int64).Value = endPart.Id;

                return new List<long>(_wrapper.Exec<long>(cmd, SqlWrapper.GetInt64));
            }
        }

        
        /// <summary>
        /// path goes into LIKE as given, so the caller supplies any wildcards. Ids deleted in any
        /// saveset are skipped, and among names that match ignoring case the first row returned is
        /// kept. The array returned by Exec is discarded; the result is built inside the delegate.
        /// </summary>
        public List<ApiFile> GetFilesInPath(string path)
        {
            List<long> deletedIds = GetDeleteIds();
            List< ApiFile> list = new List<ApiFile>();
            using (var cmd = new SQLiteCommand("SELECT flt.file_id, flt.directory, flt.file_name, flt.file_time, flt.file_size FROM files AS flt WHERE flt.file_attr = 0 AND flt.directory LIKE @path GROUP BY flt.file_id"))
            {
                cmd.Parameters.Add("@path", DbType.String).Value = path;

                _wrapper.Exec<ApiFile>(cmd, delegate(IDataReader e)
                {
                    ApiFile file = createApiFile(e);

                    if (deletedIds.IndexOf(file.Id) == -1 && !list.Where(x => x.Name.ToLower() == file.Name.ToLower()).Any())
                        list.Add(file);
                    return file;
                });
            }
            return list;
        }

        public List<string> GetDirsInPath(string path)
        {
            // Formatting with "{0}" yields path itself, or an empty string for null. Its length,
            // including any wildcard characters, is the minimum length a directory must exceed.
            string dbPath = string.Format("{0}", path);
            using (var cmd = new SQLiteCommand("SELECT flt.directory FROM files AS flt WHERE flt.file_attr = 0 AND flt.directory LIKE @path AND LENGTH(flt.directory) > @pathlen"))
            {
                cmd.Parameters.Add("@path", DbType.String).Value = dbPath;
                cmd.Parameters.Add("@pathlen", DbType.Int32).Value = dbPath.Length;
                List<string> allDirs = new List<string>();

                // Each match is cut to the text before the first backslash of the whole stored
                // directory.
                string[] alldbDirs = _wrapper.Exec<string>(cmd, delegate(IDataReader e)
                {
                    return e.GetString(0).Split(new char[] { '\\' })[0];
                });

                Object o = new Object();

                // Keeps the first occurrence of each name, in query order.
                foreach (var drName in alldbDirs.Where(x => allDirs.IndexOf(x) == -1))
                {
                    lock (o)
                    {
                        if (allDirs.IndexOf(drName) == -1)
                            allDirs.Add(drName);
                    }
                }

                return allDirs;
            }
        }

        public string[] GetBasePaths()
        {
            return _wrapper.Exec<string>(new SQLiteCommand("SELECT path FROM basepaths"), SqlWrapper.GetString);
        }

        /// <summary>
        /// Like GetFilesInPath with no directory filter: ids deleted in any saveset are dropped and
        /// names are de-duplicated ignoring case.
        /// </summary>
        public List<ApiFile> GetBaseFiles()
        {
            var deletedIds = GetDeleteIds();
            List<ApiFile> files = new List<ApiFile>();
            using (SQLiteCommand cmd = new SQLiteCommand("SELECT flt.file_id, flt.directory, flt.file_name, flt.file_time, flt.file_size FROM files AS flt WHERE flt.file_attr = 0 GROUP BY flt.file_id"))
            {
                _wrapper.Exec<ApiFile>(cmd, delegate(IDataReader e)
                {
                    ApiFile file = createApiFile(e);
                    if (deletedIds.IndexOf(file.Id) == -1 && !files.Where(x => x.Name.ToLower() == file.Name.ToLower()).Any())
                        files.Add(file);
                    return file;
                });
            }

            return files;
        }

        /// <summary>
        /// Without endPart, it selects all present-file rows. With endPart, it selects rows of both
        /// kinds from savesets up to endPart.Id, one row per file_id; the extra file_attr column is
        /// ignored by the readers.
        /// </summary>
        private SQLiteCommand incrementalFilesCommand(BackupPart endPart)
        {
            SQLiteCommand cmd;
            if (endPart == null)
                cmd = new SQLiteCommand("SELECT flt.file_id, flt.directory, flt.file_name, flt.file_time, flt.file_size FROM files AS flt WHERE flt.file_attr = 0 GROUP BY flt.file_id");
            else
            {
                cmd = new SQLiteCommand("SELECT sub.file_id, sub.directory, sub.file_name, sub.file_time, sub.file_size, sub.file_attr FROM "+
		            "(SELECT flt.file_id, flt.directory, flt.file_name, flt.file_time, flt.file_size, flt.file_attr FROM files AS flt WHERE flt.saveset_id <= @savesetid) AS sub GROUP BY sub.file_id");
                cmd.Parameters.Add("@savesetid", DbType.Int64).Value = endPart.Id;
            }
            return cmd;
        }

        /// <summary>
        /// Ids reported by GetDeleteIds for the same endPart are skipped. The delegate returns null
        /// for them, and only the list is used.
        /// </summary>
        public List<ApiFile> GetIncrementalFiles(BackupPart endPart = null)
        {
            var deletedIds = GetDeleteIds(endPart);
            var cmd = incrementalFilesCommand(endPart);
            List<ApiFile> list = new List<ApiFile>();
            _wrapper.Exec<ApiFile>(cmd, delegate(IDataReader e)
            {
                if (deletedIds.IndexOf(e.GetInt64(e.GetOrdinal("file_id"))) != -1)
                    return null;
                ApiFile f = createApiFile(e);
                list.Add(f);
                return f;
            });
            return list;
        }

        /// <summary>
        /// Maps the hash code of each combined path to its file id. A repeated key, from the same
        /// path or from two paths with equal hash codes, makes Add throw; the exception is
        /// swallowed, so the first id wins.
        /// </summary>
        public Dictionary<int, long> GetIncrementalFilesInDictionary(BackupPart endPart = null)
        {
            var deletedIds = GetDeleteIds(endPart);

            var cmd = incrementalFilesCommand(endPart);
            Dictionary<int, long> d = new Dictionary<int, long>();
            _wrapper.Exec(cmd, delegate(IDataReader e)
            {
                if (deletedIds.IndexOf(e.GetInt64(e.GetOrdinal("file_id"))) == -1)
                {
                    KeyValuePair<int, long> idd = createIdDicReader(e);
                    try
                    {
                        d.Add(idd.Key, idd.Value);
                    }
                    catch { }
                }
                return null;
            });

            return d;
        }
        
        public DateTime GetFileTime(long id)
        {
            lock (_transactionLocker)
            {
                using (var cmd = new SQLiteCommand("SELECT file_time FROM files WHERE file_id = @id"))
                {
                    cmd.Parameters.Add("@id", DbType.Int64).Value = id;

                   // Reads the time through the lock, so it never runs during a transaction swap.
                   return _wrapper.Exec<DateTime>(cmd, SqlWrapper.GetDateTime)[0];
                }
            }
        }

        /// <summary>
        /// One BackupPart per saveset row, with the id read as a 32-bit integer and the stored UTC
        /// time as its creation time.
        /// </summary>
        public List<BackupPart> GetBackupParts()
        {
            using(var cmd = new SQLiteCommand("SELECT saveset_id, saveset_updated FROM saveset"))
            {
                return _wrapper.Exec<BackupPart>(cmd, delegate(IDataReader e)
                {
                    BackupPart ret = new BackupPart();
                    ret.SetId(e.GetInt32(e.GetOrdinal("saveset_id")));
                    ret.SetCreated(e.GetDateTime(e.GetOrdinal("saveset_updated")));
                    return ret;
                }).ToList();
            }
        }

        #region helper

        /// <summary>
        /// Commits pending writes, read-only openings included, because OpenDb always begins a
        /// transaction. It then closes the connection and disposes it.
        /// </summary>
        public void Dispose()
        {
            lock(_transactionLocker)
            {
                _transaction.Commit();
                _transaction.Dispose();
                _wrapper.Close();
                _wrapper.Connection().Dispose();
            }
        }

        /// <summary>
        /// Directory and file name are joined with Path.Combine. The result is used as both Path
        /// and Name.
        /// </summary>
        private ApiFile createApiFile(IDataReader e)
        {
            // Every query passed in selects directory, file_name, file_id, file_time and
            // file_size, which these ordinals need.
            string path = Path.Combine(e.GetString(e.GetOrdinal("directory")), e.GetString(e.GetOrdinal("file_name")));
            ApiFile file = new ApiFile();
            // Ties the file back to this indexer, so later lookups on it use the same connection.
            file.SetIndexer(this);
            file.Id = e.GetInt64(e.GetOrdinal("file_id"));
            file.Path= path;
            file.Name= path;
            file.LastWriteTimeUtc = e.GetDateTime(e.GetOrdinal("file_time"));
            file.Length = e.GetInt64(e.GetOrdinal("file_size")); ;
            return file;
        }

        /// <summary>
        /// The key is the string hash of the path joined with Path.Combine, and the value is the
        /// row's file id.
        /// </summary>
        private KeyValuePair<int, long> createIdDicReader(IDataReader e)
        {
            string path = Path.Combine(e.GetString(e.GetOrdinal("directory")), e.GetString(e.GetOrdinal("file_name")));
            return new KeyValuePair<int, long>(path.GetHashCode(), e.GetInt64(e.GetOrdinal("file_id")));
        }

        #endregion

        /// <summary>
        /// Plain tree node holding a name, child files and child directories. The constructor
        /// starts both lists empty, so they are never null unless a setter assigns null.
        /// </summary>
        public class Directory
        {
            private string _name;
            private List<ApiFile> _files;
            private List<Directory> _directorys;

            public Directory()
            {
                Files = new List<ApiFile>();
                Directorys = new List<Directory>();
            }

            public string Name
            {
                get { return _name; }
                set { _name = value; }
            }

            public List<ApiFile> Files
            {
                get { return _files; }
                set { _files = value; }
            }

            public List<Directory> Directorys
            {
                get { return _directorys; }
                set { _directorys = value; }
            }
        }
    }
}
