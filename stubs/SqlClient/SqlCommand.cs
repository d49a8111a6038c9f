// Stand-in for Microsoft.Data.SqlClient (SQL Server does not run here): commands are rewritten
// from SQL Server's dialect (see SqlServerDialect) and run by SQLite; values come back as the CLR
// types SQL Server gives for the declared column types.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlCommand : IDisposable
    {
        private readonly string _text;
        private readonly SqlConnection _connection;

        public SqlCommand(string cmdText, SqlConnection connection)
        {
            _text = cmdText;
            _connection = connection;
        }

        public SqlCommand(string cmdText, SqlConnection connection, SqlTransaction transaction) : this(cmdText, connection)
        {
        }

        public CommandType CommandType { get; set; } = CommandType.Text;

        public int CommandTimeout { get; set; } = 30;

        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        public SqlDataReader ExecuteReader()
        {
            return Run(command => new SqlDataReader(command.ExecuteReader()));
        }

        /// <summary>
        /// The first column of the first row, or null when there is no row.
        /// </summary>
        public object ExecuteScalar()
        {
            using var reader = ExecuteReader();
            return reader.Read() ? reader[0] : null;
        }

        public int ExecuteNonQuery()
        {
            return Run(command => SqlServerDialect.ExecuteNonQuery(_connection, command));
        }

        /// <summary>
        /// SQLite reads are not cancelled; the caller stops reading instead.
        /// </summary>
        public void Cancel()
        {
        }

        private T Run<T>(Func<SqliteCommand, T> execute)
        {
            var command = SqlServerDialect.CreateCommand(_connection, _text);
            command.CommandTimeout = CommandTimeout;

            foreach (var parameter in Parameters.Values)
            {
                command.Parameters.AddWithValue(parameter.Key, parameter.Value);
            }

            try
            {
                return execute(command);
            }
            catch (SqliteException e)
            {
                throw new SqlException(e);
            }
        }

        public void Dispose()
        {
        }
    }

    public sealed class SqlParameterCollection
    {
        internal List<KeyValuePair<string, object>> Values { get; } = new List<KeyValuePair<string, object>>();

        /// <summary>
        /// Guids are kept as lower-case text, so keys compare the same however they were written.
        /// </summary>
        public void AddWithValue(string parameterName, object value)
        {
            Values.Add(new KeyValuePair<string, object>(parameterName, value switch
            {
                null => DBNull.Value,
                Guid guid => guid.ToString("D"),
                _ => value
            }));
        }
    }

    public sealed class SqlDataReader : IDisposable
    {
        private readonly SqliteDataReader _inner;

        internal SqlDataReader(SqliteDataReader inner)
        {
            _inner = inner;
        }

        public bool HasRows => _inner.HasRows;

        public int FieldCount => _inner.FieldCount;

        public object this[string name] => this[_inner.GetOrdinal(name)];

        public object this[int ordinal] => ToClrValue(_inner.GetValue(ordinal), _inner.GetDataTypeName(ordinal));

        public bool Read() => _inner.Read();

        public string GetString(int ordinal) => _inner.GetString(ordinal);

        public void Close() => _inner.Close();

        public void Dispose() => _inner.Dispose();

        /// <summary>
        /// SQLite keeps few storage types, so the declared SQL Server type gives the CLR type; an
        /// expression with no declared type gives int for whole numbers that fit, as SQL Server does.
        /// </summary>
        internal static object ToClrValue(object value, string declaredType)
        {
            if (value == null || value is DBNull) return DBNull.Value;

            var invariant = CultureInfo.InvariantCulture;

            switch (SqlServerDialect.BaseType(declaredType))
            {
                case "uniqueidentifier":
                    return value is byte[] bytes ? new Guid(bytes) : Guid.Parse(Convert.ToString(value, invariant));
                case "bit":
                    return Convert.ToBoolean(value, invariant);
                case "datetime":
                case "datetime2":
                case "date":
                case "smalldatetime":
                    return Convert.ToDateTime(value, invariant);
                case "decimal":
                case "numeric":
                case "money":
                    return Convert.ToDecimal(value, invariant);
                case "int":
                    return Convert.ToInt32(value, invariant);
                case "bigint":
                    return Convert.ToInt64(value, invariant);
                case "smallint":
                    return Convert.ToInt16(value, invariant);
                case "tinyint":
                    return Convert.ToByte(value, invariant);
                case "float":
                    return Convert.ToDouble(value, invariant);
                case "integer":
                    return value is long whole && whole >= int.MinValue && whole <= int.MaxValue ? (int)whole : value;
                default:
                    return value;
            }
        }
    }
}
