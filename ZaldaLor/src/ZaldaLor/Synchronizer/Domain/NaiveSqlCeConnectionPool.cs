/*
 * Keeps at most one open database connection per async flow. CreateManualConnection opens a
 * connection through ConnectionFactory and stores it in an AsyncLocal slot. GetConnection hands
 * that connection out, and disposing the returned handle closes it and clears the slot. The
 * default factory picks the SQL Express or SQL CE context from the environment check, opens that
 * context's connection and returns it. Callers must create a connection before calling
 * GetConnection, which otherwise throws InvalidOperationException; HasOpenConnection lets them
 * check first. A nested CreateManualConnection made while a connection is open gets a do-nothing
 * handle, so only the outermost dispose closes the connection.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Threading;

namespace ZaldaLor.Synchronizer.Domain
{
    // NaiveSqlCeConnectionPool - provides only one connection per thread.
    // The pool is using AsyncLocal variable instead of ThreadLocal due to prepare for async/await use in main async work

    public class NaiveSqlCeConnectionPool
    {
        /// <summary>
        /// Slot for the current async flow's connection; null means no connection has been created
        /// in this flow, or it has been closed through CloseConnection.
        /// </summary>
        private static AsyncLocal<LocalDbConnection> threadConnection = new AsyncLocal<LocalDbConnection>();

        /// <summary>
        /// Internal and assignable so the connection source can be replaced; CreateManualConnection
        /// calls it only when no open connection exists.
        /// </summary>
        internal static Func<DbConnection> ConnectionFactory = GetNewConnection;

        private static DbConnection GetNewConnection()
        {
            if (!Synchronizer.Context.SynchronizerEnvironment.isRunningUsingSqlCe())
            {
                return GetNewSqlExpressConnection();
            }
            else
            {
                return GetNewSqlCeConnection();
            }
        }

        private static DbConnection GetNewSqlExpressConnection()
        {
            // sql express
            Db.SQLExpress.SqlExpressContext context = new Db.SQLExpress.SqlExpressContext();
            var dbConnection = context.Database.Connection;
            dbConnection.Open();
            context.Dispose();
            return dbConnection;
        }

        private static DbConnection GetNewSqlCeConnection()
        {
            // sqlCE
            Db.SQLCE.SqlCEContext context = new Db.SQLCE.SqlCEContext();
            var dbConnection = context.Database.Connection;
            dbConnection.Open();
            context.Dispose();
            return dbConnection;
        }

        public static IDisposable CreateManualConnection()
        {
            // Reentrant: nested calls get a wrapper that leaves the connection open, so only the
            // outer caller's dispose closes it.
            if (HasOpenConnection())
            {
                // context already exists
                return new Db.DoNothing();
            }

            // The stored wrapper is also the disposable handle: disposing it closes the connection
            // and clears this slot.
            threadConnection.Value = new LocalDbConnection(ConnectionFactory());
            return threadConnection.Value;
        }

        public static DbConnection GetConnection()
        {
            if (HasOpenConnection())
            {
                return threadConnection.Value.Dbconnection;
            }
            else
            {
                throw new InvalidOperationException("No open connection for this Thread, please ensure connection availability using the bool HasOpenConnection().");
            }
        }

        /// <summary>
        /// The slot is cleared after closing, so HasOpenConnection returns false and a later
        /// CreateManualConnection opens a new connection.
        /// </summary>
        private static void CloseConnection()
        {
            if (threadConnection.Value != null)
            { 
                threadConnection.Value.Dbconnection.Close();
                threadConnection.Value = null;
            }
        }

        public static bool HasOpenConnection()
        {
            // A connection that exists but is no longer Open counts as absent:
            // CreateManualConnection then opens a new one and GetConnection throws.
            return threadConnection.Value != null && threadConnection.Value.Dbconnection.State == ConnectionState.Open;
        }

        public static void ReinitializePoolForTesting()
        {
            // Swaps in a new AsyncLocal so every flow starts with no connection; connections held
            // in the old slot are not closed here.
            threadConnection = new AsyncLocal<LocalDbConnection>();
        }

        private class LocalDbConnection : IDisposable
        {
            public LocalDbConnection(DbConnection connection)
            {
                Dbconnection = connection;
            }
            public DbConnection Dbconnection { get; }

            /// <summary>
            /// CloseConnection works on the current flow's slot; this wrapper's own connection is
            /// then disposed.
            /// </summary>
            public void Dispose()
            {
                CloseConnection();
                Dbconnection.Dispose();
            }
            
        }
    }
}
