// Stand-in for the maker's SQLite library (Watertek.EAP.DB.SQLite), which can't be had:
// one database file on Microsoft.Data.Sqlite, parameterised SQL (@p0, @p1, ...) and transactions.
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace Watertek.EAP.DB.SQLite
{
    /// <summary>
    /// One connection for every thread. A transaction holds the connection for the thread that
    /// began it until that thread releases it.
    /// </summary>
    public class SQLiteDB
    {
        private readonly SqliteConnection connection;
        private readonly object gate = new object();
        private SqliteTransaction transaction;

        public SQLiteDB(string file)
        {
            connection = new SqliteConnection("Data Source=" + file);
            connection.Open();
        }

        public int ExecuteNonQuery(string sql, params object[] args)
        {
            lock (gate)
            {
                using (SqliteCommand command = createCommand(sql, args))
                {
                    return command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The rows as column name to value (DBNull becomes null).
        /// </summary>
        public List<Dictionary<string, object>> ExecuteQuery(string sql, params object[] args)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            lock (gate)
            {
                using (SqliteCommand command = createCommand(sql, args))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Dictionary<string, object> row = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        }
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        private SqliteCommand createCommand(string sql, object[] args)
        {
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = transaction;
            for (int i = 0; i < args.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            }
            return command;
        }

        public void BeginTransaction()
        {
            Monitor.Enter(gate);
            transaction = connection.BeginTransaction();
        }

        public void CommitTransaction()
        {
            if (ownsTransaction()) transaction.Commit();
        }

        public void RollbackTransaction()
        {
            if (ownsTransaction()) transaction.Rollback();
        }

        public void ReleaseTransaction()
        {
            if (!ownsTransaction()) return;
            transaction.Dispose();
            transaction = null;
            Monitor.Exit(gate);
        }

        private bool ownsTransaction()
        {
            return Monitor.IsEntered(gate) && transaction != null;
        }
    }
}
