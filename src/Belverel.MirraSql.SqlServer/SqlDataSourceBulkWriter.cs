using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using Belverel.DataSync;
using Belverel.DataSync.Engine;

namespace Belverel.MirraSql.SqlServer
{
    /// <summary>
    /// Writes adds with SqlBulkCopy in batches of the reader's SqlBulkCopyBatchSize; updates and
    /// deletes go as in SqlDataSourceWriter.
    /// </summary>
    public class SqlDataSourceBulkWriter : SqlDataSourceWriter
    {
        public SqlDataSourceBulkWriter(string sourceTable) : base(sourceTable)
        {
        }

        protected override void WriteAdded(SqlConnection connection, List<DataCompareItem> addedItems, DataSchemaMapping mapping, SqlDataSourceReader reader)
        {
            using var table = new DataTable();
            using var bulkCopy = new SqlBulkCopy(connection) { DestinationTableName = SourceTable, BatchSize = reader.SqlBulkCopyBatchSize };

            foreach (var column in SchemaMap.GetIncludedColumns())
            {
                table.Columns.Add(column.ColumnName, typeof(object));
                bulkCopy.ColumnMappings.Add(column.ColumnName, mapping.MapColumnToDestination(column));
            }

            foreach (var item in addedItems)
            {
                var row = table.NewRow();

                foreach (var column in SchemaMap.GetIncludedColumns())
                {
                    row[column.ColumnName] = item.Row[column.ColumnName] ?? System.DBNull.Value;
                }

                table.Rows.Add(row);
            }

            bulkCopy.WriteToServer(table);
        }
    }
}
