    using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Threading;

namespace Backup.Api {
    /// <summary>
    /// Henter filer ud fra backups.
    /// </summary>
    public class Restorer : IDisposable {

        /// <summary>
        /// Indeholder filerne som ikke kunne hentes
        /// </summary>
        private List<KeyValuePair<String, Exception>> _notRestored;

        /// <summary>
        /// inholder filerne som ikke kunne hentes og fejlen
        /// </summary>
        public List<KeyValuePair<String, Exception>> NotRestored {
            get { return _notRestored; }
            private set { _notRestored=value; }
        }

        /// <summary>
        /// Sync objekt som ikker er this.
        /// </summary>
        private Object _notRestoredSync=new Object();

        /// <summary>
        /// Dekomprimere Snappy
        /// </summary>
        private SnappyCodec _snappy=new SnappyCodec();

        /// <summary>
        /// Dekomprimere GZip
        /// </summary>
        private GZipCodec _gzip=new GZipCodec();

        /// <summary>
        /// Dekomprimere QuickLZ
        /// </summary>
        private QuickLzCodec _quickLZ=new QuickLzCodec();

        /// <summary>
        /// Henter file informationerne
        /// </summary>
        private Indexer _indexer;

        /// <summary>
        /// Indeholder en stream til backup filen.
        /// </summary>
        private Stream _backupStream;

        /// <summary>
        /// Sync objekt som ikke er this.
        /// </summary>
        private Object _backupStreamSync=new Object();

        /// <summary>
        /// Dekoder data som er beskyttet med password.
        /// </summary>
        private IByteCodec _passwordCipher;

        /// <summary>
        /// Henter file informationerne
        /// </summary>
        public Indexer Index {
            get { return _indexer; }
            private set { _indexer=value; }
        }

        /// <summary>
        /// Laver en restorer
        /// </summary>
        /// <param name="filename">backup filen som der skal hentes fra</param>
        public Restorer(String filename) {
            NotRestored=new List<KeyValuePair<String, Exception>>();
            Index=Indexer.OpenIndex(filename, true, null);
            _backupStream=File.OpenRead(filename);
        }

        /// <summary>
        /// Henter de angivne filer i baggrunden
        /// </summary>
        /// <param name="files">filerne som skal hentes</param>
        /// <param name="status">modtager status opdateringer</param>
        /// <param name="threadCount">antal tråde der hentes med</param>
        /// <param name="toPath">mappen der hentes til, tom for den oprindelige sti</param>
        /// <param name="withoutPath">om filerne lægges direkte i toPath uden deres sti</param>
        public void RestoreAsync(List<ApiFile> files, StatusHandler status, Int32 threadCount=3, String toPath="", Boolean withoutPath=false) {
            ThreadPool.QueueUserWorkItem((e) => { Restore(files, status, threadCount, toPath, withoutPath); });
        }

        /// <summary>
        /// Henter de angivne filer
        /// </summary>
        /// <param name="files">filerne som skal hentes</param>
        /// <param name="status">modtager status opdateringer</param>
        /// <param name="threadCount">antal tråde der hentes med</param>
        /// <param name="toPath">mappen der hentes til, tom for den oprindelige sti</param>
        /// <param name="withoutPath">om filerne lægges direkte i toPath uden deres sti</param>
        public void Restore(List<ApiFile> files, StatusHandler status, Int32 threadCount=3, String toPath="", Boolean withoutPath=false) {
            status.SetCount(files.Count);
            status.SetValue(0);
            status.Start();
            Parallel.ForEach(files, new ParallelOptions { MaxDegreeOfParallelism=threadCount }, (e) => {
                if(!status.Canceling) {
                    String path;
                    if(String.IsNullOrWhiteSpace(toPath))
                        path=e.Path;
                    else if(withoutPath)
                        path=String.Format(@"{0}\{1}", toPath, Path.GetFileName(e.Path));
                    else
                        path=String.Format(@"{0}\{1}", toPath, e.Path.Replace(@":\", String.Empty));
                    if(String.IsNullOrWhiteSpace(toPath) || IsInsideFolder(path, toPath)) {
                        Restore(e, path);
                    } else {
                        lock(_notRestoredSync)
                            NotRestored.Add(new KeyValuePair<String, Exception>(path, new IOException(String.Format("The path {0} is outside of {1}", path, toPath))));
                    }
                    lock(status) status.SetValue(status.Value+1);
                }
            });
            status.Complete();
        }

        /// <summary>
        /// Henter en fil ud af backuppen
        /// </summary>
        /// <param name="file">filen som skal hentes</param>
        /// <param name="filename">stien som filen skrives til</param>
        public void Restore(ApiFile file, String filename) {
            try {
                var fileParts=Index.GetFileParts(file.Id);
                Directory.CreateDirectory(Path.GetDirectoryName(filename));
                File.Delete(filename);
                using(var stream=File.Create(filename)) {
                    foreach(var part in fileParts) {
                        Byte[] data=null;
                        //sync for at starte bagefter.
                        lock(_backupStreamSync) {
                            _backupStream.Position=part.StartPosition;
                            data=ReadBytes(_backupStream, part.Length);
                        }
                        //password
                        if(Index.IsProtected) {
                            if(_passwordCipher==null)
                                lock(_backupStreamSync)
                                    if(_passwordCipher==null)
                                        _passwordCipher=new PasswordCipher(Index.Password);

                            data=_passwordCipher.Decode(data);
                        }
                        //zip
                        if(part.Compression==CompressionMode.QuickLZ) {
                            data=_quickLZ.Decompress(data);
                        } else if(part.Compression==CompressionMode.GZip) {
                            data=_gzip.Decompress(data);
                        } else if(part.Compression==CompressionMode.Snappy) {
                            data=_snappy.Decompress(data);
                        }
                        stream.Write(data, 0, data.Length);
                    }
                }
            } catch(Exception ex) {
                lock(_notRestoredSync)
                    NotRestored.Add(new KeyValuePair<String, Exception>(filename, ex));
            }
        }

        /// <summary>
        /// Tjekker om stien ligger inde i mappen.
        /// </summary>
        /// <param name="path">stien som tjekkes</param>
        /// <param name="folder">mappen som stien skal ligge i</param>
        /// <returns></returns>
        private static Boolean IsInsideFolder(String path, String folder) {
            try {
                String fullPath=Path.GetFullPath(path);
                String fullFolder=Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar;
                return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
            } catch(Exception) {
                return false;
            }
        }

        /// <summary>
        /// Læser X bytes fra streamen.
        /// </summary>
        /// <param name="stream">streamen som skal læses fra.</param>
        /// <param name="length">Antal bytes der skal læses.</param>
        /// <returns></returns>
        private static Byte[] ReadBytes(System.IO.Stream stream, Int32 length) {
            Byte[] data=new Byte[length];
            Int32 position=0, read;
            do {
                read=stream.Read(data, position, length-position);
                position+=read;
            } while(position<length && read>0);
            if(length!=position)
                throw new Exception("Coult not read the amount to the end of the file");
            return data;
        }

        /// <summary>
        /// Dispose denne klasse.
        /// </summary>
        public void Dispose() {
            Index.Dispose();
            File.Delete(Index.Location);
            _backupStream.Close();
        }
    }
}
