using System;
using System.Collections.Generic;
using System.Threading;

namespace Backup.Api {
    /// <summary>
    /// En WaitPool som kan indeholde alt.
    /// </summary>
    /// <typeparam name="T">Typen som queueen holder</typeparam>
    public class QueueStream<T> : IDisposable {

        /// <summary>
        /// Indeholder queue værdierne
        /// </summary>
        private Queue<T> _queue=new Queue<T>();

        /// <summary>
        /// Indeholder værdien om streamen er disposed.
        /// </summary>
        private Boolean _isDisposed;

        /// <summary>
        /// Signal sættes når queuen ikke længere er tom og når  <see cref="Dispose()"/> kaldes.
        /// </summary>
        private AutoResetEvent _signal=new AutoResetEvent(false);

        /// <summary>
        /// Sync isatedt for at locke this.
        /// </summary>
        private Object _enqueueSync=new object();

        /// <summary>
        /// Sync isatedt for at locke this.
        /// </summary>
        private Object _dequeueSync=new object();

        /// <summary>
        /// Antal værdier i queuen.
        /// </summary>
        public Int32 Count {
            get { return _queue.Count; }
        }

        /// <summary>
        /// Tilføjer en værdi til queuen.
        /// </summary>
        /// <param name="value"></param>
        public void Enqueue(T value) {
            lock(_enqueueSync) {
                if(_queue.Count==0)
                    _signal.Set();
                _queue.Enqueue(value);
            }
        }

        /// <summary>
        /// Henter en værdi ud af queuen.
        /// </summary>
        /// <returns></returns>
        private T DoDequeue() {
            return _queue.Dequeue();
        }

        /// <summary>
        /// Henter en værdi ud af queuen.
        /// venter hvis der ikke er meere objekter i.
        /// </summary>
        /// <returns></returns>
        private Boolean WaitDequeue(out T e) {
            Boolean rtn=true;
            Boolean doWait=false;
            lock(_enqueueSync) {
                if(_queue.Count>0) {
                    e=DoDequeue();
                } else {
                    e=default(T);
                    doWait=true;
                    rtn=false;
                }
            }
            if(doWait && !_isDisposed) {
                try {
                    if(_signal.WaitOne() && !_isDisposed) {
                        rtn=WaitDequeue(out e);
                    }
                } catch(ObjectDisposedException) {
                }
            }
            return rtn;
        }

        /// <summary>
        /// Henter en værdi ud af queuen.
        /// </summary>
        /// <param name="item">værdien som hentet ud af queuen</param>
        /// <returns>Returnerer false hvis queuen ikke er aktiv længere</returns>
        public Boolean Dequeue(out T item) {
            lock(_dequeueSync) {
                if(!_isDisposed) {
                    return WaitDequeue(out item);
                }
            }
            item=default(T);
            return false;
        }

        /// <summary>
        /// Venter på at antal objekter i queuen bliver mindre eller lig med count.
        /// </summary>
        /// <param name="count"></param>
        public void WaitForMaxCount(int count) {
            while(_queue.Count>count)
                Thread.Sleep(500);
        }

        /// <summary>
        /// venter til count er nul.
        /// </summary>
        public void WaitForEnd() {
            while(_queue.Count != 0)
                Thread.Sleep(500);
        }

        /// <summary>
        /// Dispose klassen.
        /// </summary>
        public void Dispose() {
            _isDisposed=true;
            lock(_enqueueSync) {
                _signal.Set();
                _signal.Close();
                _signal.Dispose();
            }
        }
    }
}
