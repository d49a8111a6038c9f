/*
 * Reads rows from one SQL Server table into a DataTableStore for the sync framework, and supplies
 * schema discovery, a writer and small ad-hoc query helpers. The constructor fixes the connection
 * and the bracketed two-part table name. GetDefaultDataSchema reads column metadata from
 * INFORMATION_SCHEMA. The two GetDataTable overloads build a SELECT from the included columns of
 * SchemaMap, either over the whole table or over parameterised chunks of key values run in
 * parallel. CommandWhere and CommandOrderBy are shared by both read paths and appended as given,
 * and each operation opens and disposes its own connection, so no connection is kept between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Threading.Tasks;
using System.Text;
using Microsoft.Data.SqlClient;
using Belverel.DataSync;
using Belverel.DataSync.Interfaces;

namespace Belverel.MirraSql.SqlServer
{
    /// <summary>
    /// Source-side provider for a single table; the constructor sets HasIncrementalSupport, and the
    /// key-set overload of GetDataTable reads rows by key as well as the whole-table overload.
    /// </summary>
    public class SqlDataSourceReader : DataReaderProviderBase
    {
        /// <summary>
        /// Stored without a leading WHERE keyword, because both read paths prepend their own "
        /// WHERE " before this text.
        /// </summary>
        private string _commandWhere = "";
        public string CommandWhere
        {
            get => _commandWhere;
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    // Strips a leading "WHERE " in any letter case and trims the rest, so "where
                    // Id > 5" becomes "Id > 5"; text starting with WHERE but no following space is
                    // kept unchanged.
                    _commandWhere =
                        value.StartsWith("WHERE ", StringComparison.OrdinalIgnoreCase)
                        ? value.Substring(6).Trim()
                        : value;
                    return;
                }

                // Null and empty are stored as given; both read paths test with IsNullOrEmpty, so
                // either one means no filter.
                _commandWhere = value;
            }
        }
        /// <summary>
        /// Appended after " ORDER BY " exactly as given; empty means the query has no ordering
        /// clause.
        /// </summary>
        public string CommandOrderBy { get; set; } = "";
        /// <summary>
        /// Seconds applied to the schema query and both GetDataTable queries; the static helpers
        /// use their own fixed 90, and GetTableCount and GetTables leave the command default.
        /// </summary>
        public int CommandTimeout { get; set; } = 90;
        public string SourceTable { get; set; } = "";
        public int CommandBatchSize { get; set; } = 1;
        public int Transaction { get; set; } = 1000;
        public string BlobColumn { get; set; } = "";
        public DataSyncSqlConnectionString ConnectionString { get; set; }
        public TextTrimMode TextTrimMode { get; set; } = TextTrimMode.Right;
        /// <summary>
        /// Decides which writer GetWriter returns: the bulk-copy writer when true, the plain
        /// SqlDataSourceWriter otherwise.
        /// </summary>
        public bool UseSqlBulkCopy { get; set; } = true;
        public int SqlBulkCopyBatchSize { get; set; } = 5000;
        /// <summary>
        /// Wraps the raw connection string with the security service, which must not be null, and
        /// stores the table as "[schema].[table]", so schema dbo and table Orders give
        /// "[dbo].[Orders]".
        /// </summary>
        public SqlDataSourceReader(IDataSourceSecurityService securityService, string connectionString, string schemaName, string tableName)
        {
            SecurityService = securityService ?? throw new ArgumentNullException(nameof(securityService));

            ConnectionString = new DataSyncSqlConnectionString(SecurityService, connectionString);
            SourceTable = "[" + schemaName + "].[" + tableName + "]";
            HasIncrementalSupport = true;
        }
        /// <summary>
        /// Builds the column schema of SourceTable from INFORMATION_SCHEMA in ordinal order, flags
        /// primary key columns as keys, and leaves timestamp columns out through the query filter.
        /// </summary>
        public override DataSchema GetDefaultDataSchema()
        {
            // Turns CHARACTER_MAXIMUM_LENGTH into an int; null, DBNull and unexpected types give
            // -1, so non-character columns get -1, as do max-length types, which SQL Server
            // reports as -1.
            int GetSqlLength(object value)
            {
                if (value == null) return -1;
                if (value == DBNull.Value) return -1;
                if (value is int length) return length;
                if (value is string) return Convert.ToInt32(value);

                return -1;
            }

            // Maps the DATA_TYPE name to a CLR type ignoring case; any name not listed, such as
            // varchar or date, falls back to string.
            Type GetSqlType(string typeName)
            {
                return typeName.ToLowerInvariant() switch
                {
                    "bigint" => typeof(long),
                    "int" => typeof(int),
                    "smallint" => typeof(short),
                    "tinyint" => typeof(byte),
                    "real" or "float" => typeof(double),
                    "numeric" or "decimal" or "money" => typeof(decimal),
                    "uniqueidentifier" => typeof(Guid),
                    "bit" => typeof(bool),
                    "datetimeoffset" => typeof(DateTimeOffset),
                    "datetime" or "datetime2" => typeof(DateTime),
                    "image" or "varbinary" => typeof(byte[]),
                    "timestamp" => typeof(byte[]),
                    _ => typeof(string)
                };
            }

            var schema = new DataSchema();
            // With no table name there is nothing to query, so an empty schema is returned.
            if (string.IsNullOrEmpty(SourceTable))
                return schema;

            // The LEFT JOIN keeps every column of the table and yields KeyColumn 1 only for
            // columns of its primary key constraint.
            var sql = @"
                SELECT
                    c.TABLE_SCHEMA,
                    c.TABLE_NAME,
                    c.COLUMN_NAME,
                    c.DATA_TYPE,
                    c.CHARACTER_MAXIMUM_LENGTH AS Length,
                    c.NUMERIC_PRECISION AS Precision,
                    c.NUMERIC_SCALE AS Scale,
                    c.IS_NULLABLE,

                    CASE WHEN pk.COLUMN_NAME IS NOT NULL THEN 1
                         ELSE 0
                    END AS KeyColumn

                FROM INFORMATION_SCHEMA.COLUMNS c

                -- Primary Key columns
                LEFT JOIN (
                    SELECT 
                        ku.TABLE_SCHEMA,
                        ku.TABLE_NAME,
                        ku.COLUMN_NAME
                    FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc
                    JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE ku
                        ON tc.CONSTRAINT_NAME = ku.CONSTRAINT_NAME
                           AND tc.TABLE_SCHEMA = ku.TABLE_SCHEMA
                    WHERE tc.CONSTRAINT_TYPE = 'PRIMARY KEY'
                ) pk
                    ON c.TABLE_SCHEMA = pk.TABLE_SCHEMA
                    AND c.TABLE_NAME  = pk.TABLE_NAME
                    AND c.COLUMN_NAME = pk.COLUMN_NAME

                WHERE c.DATA_TYPE <> 'timestamp' AND c.TABLE_SCHEMA = @p0 AND c.TABLE_NAME = @p1 

                ORDER BY
                    c.TABLE_SCHEMA,
                    c.TABLE_NAME,
                    c.ORDINAL_POSITION;
                ";

            using (var conn = new SqlConnection(ConnectionString.GetConnectionString()))
            {
                if (conn.State != ConnectionState.Open)
                    conn.Open();

                try
                {
                    using var command = new SqlCommand(sql, conn);
                    command.CommandType = CommandType.Text;
                    command.CommandTimeout = CommandTimeout;
                    // SourceTable is split at the dot and its brackets removed, so
                    // "[dbo].[Orders]" binds @p0 as "dbo" and @p1 as "Orders".
                    command.Parameters.AddWithValue("@p0", SourceTable.Split('.')[0].Replace("[", "").Replace("]", ""));
                    command.Parameters.AddWithValue("@p1", SourceTable.Split('.')[1].Replace("[", "").Replace("]", ""));
                    
                    using var r = command.ExecuteReader();
                    // A table with no matching columns leaves the schema empty rather than
                    // failing.
                    if (r != null && r.HasRows)
                    {
                        while (r.Read())
                        {
                            // IS_NULLABLE "YES" makes the item nullable, KeyColumn 1 makes it a
                            // key, and items are added in the query's column order.
                            var di = new DataSchemaItem((string) r["COLUMN_NAME"], GetSqlType((string)r["DATA_TYPE"]), Convert.ToBoolean(r["KeyColumn"]), false, (string)r["IS_NULLABLE"] == "YES", GetSqlLength(r["Length"]));
                            schema.Map.Add(di);
                        }
                    }
                }
                catch (SqlException)
                {
                    throw;
                }
            }

            return schema;
        }
        /// <summary>
        /// Reads every row that matches CommandWhere into dt, selecting only the included columns
        /// of SchemaMap under their mapped names.
        /// </summary>
        public override DataTableStore GetDataTable(DataTableStore dt)
        {
            var mapping = new DataSchemaMapping(SchemaMap, Side);
            var mappedCols = SchemaMap.GetIncludedColumns();

            var mssqlCommand = new StringBuilder();
            mssqlCommand.Append("SELECT ");
            var separate = false;

            foreach (var dsi in mappedCols)
            {
                if (separate) mssqlCommand.Append(", ");
                var mappedName = mapping.MapColumnToDestination(dsi);
                // We always quote the column, to support protected keywords etc..
                mssqlCommand.AppendFormat("[{0}]", mappedName);

                separate = true;
            }

            // SourceTable is already bracketed by the constructor, so it is appended without
            // further quoting.
            mssqlCommand.AppendFormat(" FROM {0}", SourceTable);

            if (!string.IsNullOrEmpty(CommandWhere))
                mssqlCommand.AppendFormat(" WHERE {0}", CommandWhere);

            if (!string.IsNullOrEmpty(CommandOrderBy))
                mssqlCommand.AppendFormat(" ORDER BY {0}", CommandOrderBy);

            using (var conn = new SqlConnection(ConnectionString.GetConnectionString()))
            {
                if (conn.State != ConnectionState.Open)
                    conn.Open();

                using (var command = new SqlCommand(mssqlCommand.ToString(), conn))
                {
                    command.CommandType = CommandType.Text;
                    command.CommandTimeout = CommandTimeout;
                    using (var r = command.ExecuteReader())
                    {
                        if (r != null && r.HasRows)
                        {
                            while (r.Read())
                            {
                                var dr = dt.NewRow();
                                foreach (var dsi in mappedCols)
                                {
                                    var colName = mapping.MapColumnToDestination(dsi);
                                    // The reader is indexed by the mapped name used in the SELECT,
                                    // while the row is keyed by the schema's own column name; each
                                    // value passes through SqlDataTypeConverter with the current
                                    // TextTrimMode.
                                    dr[dsi.ColumnName] = SqlDataTypeConverter.ConvertTo(r[colName], dsi.DataType, TextTrimMode);
                                }

                                // When the store answers ABORT, the command is cancelled and dt is
                                // returned holding the rows gathered so far.
                                if(dt.Rows.Add(dr) == DataTableStore.ABORT)
                                {
                                    command.Cancel();
                                    return dt;
                                }
                            }
                        }
                    }
                }
            }
            return dt;
        }
        /// <summary>
        /// Reads only rows whose single key column holds one of the key set values; composite key
        /// sets go to the base implementation, and an empty value list returns dt unchanged.
        /// </summary>
        public override DataTableStore GetDataTable(DataTableStore dt, DataTableKeySet keyset)
        {
            if (keyset.IsCompositeKeySet)
            {
                return base.GetDataTable(dt, keyset);
            }

            // KeyValues is cast to List<object>, so it must be that concrete type or the cast
            // throws.
            if (((List<object>)keyset.KeyValues).Any())
            {
                var mapping = new DataSchemaMapping(SchemaMap, Side);
                var mappedCols = SchemaMap.GetIncludedColumns();

                var mssqlCommand = new StringBuilder();
                mssqlCommand.Append("SELECT ");
                var separate = false;

                foreach (var dsi in mappedCols)
                {
                    if (separate) mssqlCommand.Append(", ");
                    var mappedName = mapping.MapColumnToDestination(dsi);
                    // We always quote the column, to support protected keywords etc..
                    mssqlCommand.AppendFormat("[{0}]", mappedName);

                    separate = true;
                }

                mssqlCommand.AppendFormat(" FROM {0}", SourceTable);

                var selectQuery = mssqlCommand.ToString();

                // The key column goes through the same mapping as the selected columns, so the IN
                // filter names it as the source table does.
                var keycolumn = mapping.MapColumnToDestination(keyset.KeyColumn);

                // Key values are grouped by ChunkList(500) and up to four groups run at once; each
                // worker opens one connection in the init delegate, reuses it for all its groups
                // and disposes it in the final delegate.
                Parallel.ForEach(((List<object>)keyset.KeyValues).ChunkList(500), new ParallelOptions() { MaxDegreeOfParallelism = 4 }, () =>
                {
                    var connection = new SqlConnection(ConnectionString.GetConnectionString());
                    if (connection.State != ConnectionState.Open) connection.Open();
                    return connection;
                }, (valueset, state, connection) =>
                {
                    var selectWhere = new StringBuilder(selectQuery);
                    var paramString = new StringBuilder();
                    // Builds one placeholder per value in the group, so three values give
                    // "@p0,@p1,@p2".
                    for (int pi = 0; pi < valueset.Count(); pi++)
                    {
                        paramString.Append(pi > 0 ? $",@p{pi}" : $"@p{pi}");
                    }

                    // The user filter and the key filter are joined with AND, so rows must match
                    // both; the user filter is wrapped in parentheses so an OR in it stays inside.
                    if (!string.IsNullOrEmpty(CommandWhere))
                    {
                        selectWhere.AppendFormat(" WHERE ({0})", CommandWhere);
                        selectWhere.AppendFormat(" AND [{0}] IN ({1})", keycolumn, paramString);
                    } else
                        selectWhere.AppendFormat(" WHERE [{0}] IN ({1})", keycolumn, paramString);

                    if (!string.IsNullOrEmpty(CommandOrderBy))
                        selectWhere.AppendFormat(" ORDER BY {0}", CommandOrderBy);

                    using var command = new SqlCommand(selectWhere.ToString(), connection);
                    command.CommandType = CommandType.Text;
                    command.CommandTimeout = CommandTimeout;
                    // Parameter names follow the placeholder indexes, so each value binds to the
                    // position it had in the group.
                    for (int pi = 0; pi < valueset.Count(); pi++)
                    {
                        command.Parameters.AddWithValue($"@p{pi}", valueset[pi]);
                    }

                    using (var r = command.ExecuteReader())
                    {
                        if (r != null && r.HasRows)
                        {
                            while (r.Read())
                            {
                                var dr = dt.NewRow();
                                foreach (var dsi in mappedCols)
                                {
                                    var colName = mapping.MapColumnToDestination(dsi);
                                    dr[dsi.ColumnName] = SqlDataTypeConverter.ConvertTo(r[colName], dsi.DataType, TextTrimMode);
                                }

                                // ABORT cancels this group's command and calls Break, which stops
                                // later groups from starting, while groups already running or
                                // earlier in order can still add rows.
                                if (dt.Rows.Add(dr) == DataTableStore.ABORT)
                                {
                                    command.Cancel();
                                    state.Break();
                                    break;
                                }
                            }
                        }
                    }

                    // Returning the connection hands it on to the next group processed by the same
                    // worker.
                    return connection;
                }, (connection => connection.Dispose()));

            }
            return dt;
        }
        /// <summary>
        /// The writer gets this reader's table name and schema map, but not its connection string.
        /// </summary>
        public override IDataSourceWriter GetWriter()
        {
            if (!UseSqlBulkCopy)
                return new SqlDataSourceWriter(SourceTable) { SchemaMap = SchemaMap };

            return new SqlDataSourceBulkWriter(SourceTable) { SchemaMap = SchemaMap };
        }
        public object ExecuteScalar(string sql, params object[] parameters)
        {
            return ExecuteScalar(ConnectionString.GetConnectionString(), sql, parameters);
        }
        public int ExecuteNonQuery(string sql, params object[] parameters)
        {
            return ExecuteNonQuery(ConnectionString.GetConnectionString(), sql, parameters);
        }
        public static object ExecuteScalar(string connectionString, string sql, params object[] parameters)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                if (connection.State != ConnectionState.Open)
                    connection.Open();

                using (var command = new SqlCommand(sql, connection))
                {
                    command.CommandTimeout = 90;
                    command.CommandType = CommandType.Text;
                    for (var i = 0; i < parameters.Length; ++i)
                    {
                        command.Parameters.AddWithValue("@p" + i, parameters[i]);
                    }

                    return command.ExecuteScalar();
                }
            }
        }
        /// <summary>
        /// Returns the row count reported by ExecuteNonQuery, with the same parameter naming and
        /// fixed 90-second timeout as ExecuteScalar.
        /// </summary>
        public static int ExecuteNonQuery(string connectionString, string sql, params object[] parameters)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                if (connection.State != ConnectionState.Open)
                    connection.Open();

                using (var command = new SqlCommand(sql, connection))
                {
                    command.CommandTimeout = 90;
                    command.CommandType = CommandType.Text;
                    for (var i = 0; i < parameters.Length; ++i)
                    {
                        command.Parameters.AddWithValue("@p" + i, parameters[i]);
                    }

                    return command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Each "]" in either name is doubled so the bracketed identifier stays whole, so "a]b"
        /// becomes "[a]]b]"; the count runs inside a transaction on a new connection, and a DBNull
        /// result is returned as 0.
        /// </summary>
        public static int GetTableCount(string connectionString, string schema, string tableName)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                if (connection.State != ConnectionState.Open)
                    connection.Open();

                using (var transaction = connection.BeginTransaction())
                {
                    using (var command = new SqlCommand($"SELECT COUNT(0) FROM [{schema?.Replace("]", "]]")}].[{tableName?.Replace("]", "]]")}]", connection, transaction))
                    {
                        command.CommandType = CommandType.Text;
                        var result = command.ExecuteScalar();
                        return result == DBNull.Value ? 0 : Convert.ToInt32(result);
                    }
                }
            }
        }

        /// <summary>
        /// Lists the base tables of one schema sorted by name, leaving views out; the reader is
        /// closed in the finally block even if reading throws.
        /// </summary>
        public static List<string> GetTables(string connectionString, string schema)
        {
            var result = new List<string>();
            using (var connection = new SqlConnection(connectionString))
            {
                if (connection.State != ConnectionState.Open)
                    connection.Open();

                using (var transaction = connection.BeginTransaction())
                {
                    using (var command = new SqlCommand("SELECT TABLE_NAME FROM information_schema.tables WHERE TABLE_SCHEMA = @p0 AND TABLE_TYPE = 'BASE TABLE' ORDER BY TABLE_NAME", connection, transaction))
                    {
                        command.CommandType = CommandType.Text;
                        command.Parameters.AddWithValue("@p0", schema);
                        var r = command.ExecuteReader();
                        try
                        {
                            while (r.Read())
                            {
                                result.Add(r.GetString(0));
                            }
                        }
                        finally
                        {
                            r?.Close();
                        }
                    }
                }
            }
            return result;
        }
    }
}
