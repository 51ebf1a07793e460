using System;
using System.Threading;

namespace Backup.Api {
    /// <summary>
    /// Holder fremskridt for backup og restorer
    /// </summary>
    public class StatusHandler {
        private Double _value;
        private Double _count;
        private Double _tick;
        private Boolean _canceling;
        private System.Timers.Timer _timer=new System.Timers.Timer();
        private Object _sync=new Object();

        /// <summary>
        /// laver en ny handler som skal bruges til Backup.
        /// </summary>
        /// <param name="updateInterval"></param>
        public StatusHandler(TimeSpan updateInterval) {
            // Elapsed fires on a thread-pool thread. Update is raised under _sync and skipped
            // while both Value and Count are 0.
            _timer.Elapsed+=delegate {
                if(Update!=null) {
                    lock(_sync) {
                        if(Value!=0 || Count!=0) {
                            Update(this, Value, Count);
                        }
                    }
                }
            };
            // Interval must be positive; a zero or negative TimeSpan makes the timer throw
            // ArgumentException.
            _timer.Interval=updateInterval.TotalMilliseconds;
            // Ticks only start with Start().
            _timer.Enabled=false;
            SetValue(0);
            // A default count of 1 makes the timer raise Update even while Value is still 0.
            // Derived classes may override the count, and this call reaches them before their own
            // constructor runs.
            SetCount(1);
            Canceling=false;
        }

        /// <summary>
        /// Nverende fremskridt.
        /// </summary>
        public Double Value {
            get { return _value; }
        }

        /// <summary>
        /// Sætter fremskridtet.
        /// </summary>
        internal void SetValue(Double e) {
            _value=e;
        }

        /// <summary>
        /// Det samlede antal set.
        /// </summary>
        public virtual Double Count {
            get { return _count; }
        }

        /// <summary>
        /// Sætter det samlede set.
        /// </summary>
        internal virtual void SetCount(Double e) {
            _count=e;
        }

        /// <summary>
        /// Er det igang med at stoppes
        /// </summary>
        public Boolean Canceling {
            get { return _canceling; }
            set { _canceling=value; }
        }

        #region Events


        /// <summary>
        /// Repræsentere metoden der bruges til at håndterer begivenheder der signalere status på Backup eller Restore
        /// </summary>
        /// <param name="sender">Den handler som sender status.</param>
        /// <param name="value">Hvor langt pågået er</param>
        /// <param name="count">Antal i alt</param>
        public delegate void StatusEventHandler(StatusHandler sender, Double value, Double count);

        /// <summary>
        /// Kaldes hver gang der er en forrskridt.
        /// </summary>
        public event StatusEventHandler Update;

        /// <summary>
        /// Kaldes på start af Backup eller Restore.
        /// </summary>
        public event StatusEventHandler Begin;

        /// <summary>
        /// Kaldes til sidst når Backup eller Restore slutter.
        /// </summary>
        public event StatusEventHandler Finnish;

        #endregion

        #region Timer

        /// <summary>
        /// Starter timeren og invoked Begin eventet.
        /// </summary>
        internal void Start() {
            _timer.Start();
            _tick=0;
            if(Begin!=null) {
                // Begin takes the same lock as Update, so a tick never overlaps the Begin
                // handlers.
                lock(_sync) {
                    Begin(this, Value, Count);
                }
            }
        }

        /// <summary>
        /// Stopper timeren og invoked Finnish eventet.
        /// </summary>
        internal void Complete() {
            // Stopping first prevents new ticks, but an Elapsed already dispatched may still reach
            // Update after this point.
            _timer.Stop();
            if(Finnish!=null) {
                lock(_sync) {
                    Finnish(this, Value, Count);
                }
            }
        }
        #endregion
    }
}
