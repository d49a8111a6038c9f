using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using Belverel.DataSync;
using Belverel.DataSync.Engine;
using Belverel.DataSync.Interfaces;

namespace Belverel.MirraSql.SqlServer
{
    /// <summary>
    /// Writes a compare's adds, updates and deletes to one table, matching rows by the map's key
    /// columns; the connection is the destination reader's.
    /// </summary>
    public class SqlDataSourceWriter : IDataSourceWriter
    {
        public SqlDataSourceWriter(string sourceTable)
        {
            SourceTable = sourceTable;
        }

        public string SourceTable { get; }

        public DataSchema SchemaMap { get; set; }

        public DataCompare DataCompare { get; set; }

        public void Execute(List<DataCompareItem> addedItems, List<DataCompareItem> changedItems, List<DataCompareItem> deletedItems, IDataSourceReader dataSource, IDataSynchronizationStatus status)
        {
            var reader = (SqlDataSourceReader)dataSource;
            var mapping = new DataSchemaMapping(SchemaMap, DataCompare);
            var keys = SchemaMap.GetUniqueColumns();
            var total = (addedItems?.Count ?? 0) + (changedItems?.Count ?? 0) + (deletedItems?.Count ?? 0);
            var done = 0;

            using var connection = new SqlConnection(reader.ConnectionString.GetConnectionString());
            connection.Open();

            if (addedItems != null && addedItems.Count > 0)
            {
                WriteAdded(connection, addedItems, mapping, reader);
                done = addedItems.Count;
                status.Progress(total, done);
            }

            using var transaction = connection.BeginTransaction();

            foreach (var item in changedItems ?? new List<DataCompareItem>())
            {
                var values = item.Columns.Select(c => c.AfterColumnValue).Concat(keys.Select(k => item.Row[k.ColumnName])).ToArray();
                var set = item.Columns.Select((c, i) => $"[{mapping.MapColumnToDestination(c)}] = @p{i}");
                Execute(connection, transaction, $"UPDATE {SourceTable} SET {string.Join(", ", set)} WHERE {KeyFilter(mapping, keys, item.Columns.Count)}", values);
                Report(status, total, ++done);
            }

            foreach (var item in deletedItems ?? new List<DataCompareItem>())
            {
                Execute(connection, transaction, $"DELETE FROM {SourceTable} WHERE {KeyFilter(mapping, keys, 0)}", keys.Select(k => item.Row[k.ColumnName]).ToArray());
                Report(status, total, ++done);
            }

            transaction.Commit();
        }

        protected virtual void WriteAdded(SqlConnection connection, List<DataCompareItem> addedItems, DataSchemaMapping mapping, SqlDataSourceReader reader)
        {
            var columns = SchemaMap.GetIncludedColumns();
            var sql = $"INSERT INTO {SourceTable} ({string.Join(", ", columns.Select(c => $"[{mapping.MapColumnToDestination(c)}]"))}) VALUES ({string.Join(", ", columns.Select((c, i) => "@p" + i))})";

            using var transaction = connection.BeginTransaction();

            foreach (var item in addedItems)
            {
                Execute(connection, transaction, sql, columns.Select(c => item.Row[c.ColumnName]).ToArray());
            }

            transaction.Commit();
        }

        private static void Report(IDataSynchronizationStatus status, int total, int done)
        {
            if (done % 100 == 0 || done == total)
            {
                status.Progress(total, done);
            }
        }

        private static string KeyFilter(DataSchemaMapping mapping, List<DataSchemaItem> keys, int firstParameter)
        {
            return string.Join(" AND ", keys.Select((k, i) => $"[{mapping.MapColumnToDestination(k)}] = @p{firstParameter + i}"));
        }

        private static void Execute(SqlConnection connection, SqlTransaction transaction, string sql, object[] values)
        {
            using var command = new SqlCommand(sql, connection, transaction);

            for (var i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            }

            command.ExecuteNonQuery();
        }
    }
}
