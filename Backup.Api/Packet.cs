using System;
using System.IO;

namespace Backup.Api {
    /// <summary>
    /// Streamen som bruges til at signalere til Backup Serveren.
    /// </summary>
    public class Packet {

        private Int32 _id;
        private Stream _stream;

        /// <summary>
        /// ID for hvad den sendte data betyder.
        /// </summary>
        public Int32 Id {
            get { return _id; }
            set { _id=value; }
        }

        /// <summary>
        /// Streamen som indholder data
        /// </summary>
        public Stream BaseStream {
            get { return _stream; }
            set { _stream=value; }
        }

        /// <summary>
        /// Lukker Streamen
        /// </summary>
        public virtual void Close() {
            // BaseStream must be set before Close is called.
            BaseStream.Close();
        }

        /// <summary>
        /// File.Create makes the file or truncates an existing one; the returned packet owns the
        /// stream, and Close releases it.
        /// </summary>
        public static Packet CreateFilePacket(Int32 id, String filename) {
            return new Packet {
                Id=id,
                BaseStream=File.Create(filename)
            };
        }
    }
}
