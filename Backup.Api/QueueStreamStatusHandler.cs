using System;
using System.Collections.Generic;

namespace Backup.Api {
    /// <summary>
    /// status handler som sender status updates via en QueueStream af ApiFile
    /// </summary>
    public class QueueStreamStatusHandler : StatusHandler {
        private QueueStream<ApiFile> _queue;

        /// <summary>
        /// laver en ny handler som skal bruges til Backup.
        /// </summary>
        /// <param name="updateInterval"></param>
        public QueueStreamStatusHandler(TimeSpan updateInterval) : base(updateInterval) {
            Queue=new QueueStream<ApiFile>();
        }

        /// <summary>
        /// Den som Queuen som Updaterne sender til.
        /// </summary>
        public QueueStream<ApiFile> Queue {
            get { return _queue; }
            set { _queue=value; }
        }

        /// <summary>
        /// Count is always 0, so the base timer raises Update only once Value is non-zero.
        /// </summary>
        public override Double Count {
            get {
                return 0;
            }
        }

        /// <summary>
        /// This ignores every count, including the SetCount(1) from the base constructor.
        /// </summary>
        internal override void SetCount(Double e) {
        }
    }
}
