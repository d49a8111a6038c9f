// Stand-in for Microsoft.Data.SqlClient (SQL Server does not run here): the members the project
// calls, handing the work on to SQLite through Microsoft.Data.Sqlite. The connection string's
// "Data Source" names the SQLite file.
using System;
using System.Data;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        internal readonly SqliteConnection Inner;
        private SqliteTransaction _transaction;

        public SqlConnection(string connectionString)
        {
            Inner = new SqliteConnection(connectionString);
        }

        public ConnectionState State => Inner.State;

        /// <summary>
        /// The open transaction, which SQLite wants on every command of this connection.
        /// </summary>
        internal SqliteTransaction Transaction => _transaction?.Connection != null ? _transaction : null;

        public void Open()
        {
            try
            {
                Inner.Open();
            }
            catch (SqliteException e)
            {
                throw new SqlException(e);
            }
        }

        public SqlTransaction BeginTransaction()
        {
            _transaction = Inner.BeginTransaction();
            return new SqlTransaction(_transaction);
        }

        public void Dispose() => Inner.Dispose();
    }

    public sealed class SqlTransaction : IDisposable
    {
        internal readonly SqliteTransaction Inner;

        internal SqlTransaction(SqliteTransaction inner)
        {
            Inner = inner;
        }

        public void Commit() => Inner.Commit();

        public void Dispose() => Inner.Dispose();
    }

    public sealed class SqlException : System.Data.Common.DbException
    {
        internal SqlException(SqliteException inner) : base(inner.Message, inner)
        {
        }
    }
}
