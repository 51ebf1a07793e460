// Stand-in for the SQLWrapper library, which no package registry serves: a small wrapper over
// System.Data.SQLite with only the members that Backup.Api's Indexer calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace SQLWrapper
{
    /// <summary>
    /// Runs commands on one connection; every call holds the wrapper's lock, so several threads
    /// may share it.
    /// </summary>
    public class SqlWrapper
    {
        private readonly SQLiteConnection _connection;
        private readonly object _lock = new object();

        public SqlWrapper(SQLiteConnection connection)
        {
            _connection = connection;
        }

        public SQLiteConnection Connection()
        {
            return _connection;
        }

        /// <summary>
        /// Opens the connection and reads once, so that a wrong or missing password fails here.
        /// </summary>
        public void Open()
        {
            lock (_lock)
            {
                _connection.Open();
                try
                {
                    using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master", _connection))
                        cmd.ExecuteScalar();
                }
                catch
                {
                    _connection.Close();
                    throw;
                }
            }
        }

        public void Close()
        {
            lock (_lock)
                _connection.Close();
        }

        public SqlTransaction BeginTransaction()
        {
            lock (_lock)
                return new SqlTransaction(_connection.BeginTransaction(), _lock);
        }

        public void Exec(SQLiteCommand cmd)
        {
            lock (_lock)
            {
                cmd.Connection = _connection;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The first column of the first row; NULL or no row gives default(T).
        /// </summary>
        public T Exec<T>(SQLiteCommand cmd)
        {
            lock (_lock)
            {
                cmd.Connection = _connection;
                object value = cmd.ExecuteScalar();
                if (value == null || value is DBNull)
                    return default(T);
                return (T)Convert.ChangeType(value, typeof(T));
            }
        }

        /// <summary>
        /// Calls reader once a row and returns what it gave.
        /// </summary>
        public T[] Exec<T>(SQLiteCommand cmd, Func<IDataReader, object> reader)
        {
            List<T> result = new List<T>();
            Exec(cmd, delegate(IDataReader e)
            {
                result.Add((T)reader(e));
                return null;
            });
            return result.ToArray();
        }

        public void Exec(SQLiteCommand cmd, Func<IDataReader, object> reader)
        {
            lock (_lock)
            {
                cmd.Connection = _connection;
                using (IDataReader e = cmd.ExecuteReader())
                    while (e.Read())
                        reader(e);
            }
        }

        public static object GetInt64(IDataReader e)
        {
            return e.GetInt64(0);
        }

        public static object GetString(IDataReader e)
        {
            return e.GetString(0);
        }

        public static object GetDateTime(IDataReader e)
        {
            return e.GetDateTime(0);
        }
    }

    public class SqlTransaction : IDisposable
    {
        private readonly SQLiteTransaction _transaction;
        private readonly object _lock;

        internal SqlTransaction(SQLiteTransaction transaction, object sync)
        {
            _transaction = transaction;
            _lock = sync;
        }

        public void Commit()
        {
            lock (_lock)
                _transaction.Commit();
        }

        public void Dispose()
        {
            lock (_lock)
                _transaction.Dispose();
        }
    }
}
