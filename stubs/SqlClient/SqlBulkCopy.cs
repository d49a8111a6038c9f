// Stand-in for Microsoft.Data.SqlClient (SQL Server does not run here): SqlBulkCopy writes the
// rows of a DataTable through mapped columns as parameterised inserts into SQLite.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Microsoft.Data.SqlClient
{
    /// <summary>
    /// Writes a DataTable through the mapped columns as one parameterised INSERT per row on the
    /// SQLite-backed connection, each batch in its own transaction, rather than streaming rows to
    /// SQL Server as the real class does.
    /// </summary>
    public sealed class SqlBulkCopy : IDisposable
    {
        private readonly SqlConnection _connection;

        public SqlBulkCopy(SqlConnection connection)
        {
            _connection = connection;
        }

        public string DestinationTableName { get; set; }

        public int BatchSize { get; set; }

        public SqlBulkCopyColumnMappingCollection ColumnMappings { get; } = new SqlBulkCopyColumnMappingCollection();

        /// <summary>
        /// Each batch of BatchSize rows (all rows when 0) is written in one transaction.
        /// </summary>
        public void WriteToServer(DataTable table)
        {
            var mappings = ColumnMappings.Mappings;
            var sql = $"INSERT INTO {DestinationTableName} ({string.Join(", ", mappings.Select(m => "[" + m.Destination + "]"))}) VALUES ({string.Join(", ", mappings.Select((m, i) => "@p" + i))})";
            var rows = table.Rows.Cast<DataRow>().ToList();
            var size = BatchSize > 0 ? BatchSize : Math.Max(rows.Count, 1);

            for (var start = 0; start < rows.Count; start += size)
            {
                using var transaction = _connection.BeginTransaction();

                foreach (var row in rows.Skip(start).Take(size))
                {
                    using var command = new SqlCommand(sql, _connection);

                    for (var i = 0; i < mappings.Count; i++)
                    {
                        command.Parameters.AddWithValue("@p" + i, row[mappings[i].Source]);
                    }

                    command.ExecuteNonQuery();
                }

                transaction.Commit();
            }
        }

        public void Dispose()
        {
        }
    }

    public sealed class SqlBulkCopyColumnMappingCollection
    {
        internal List<(string Source, string Destination)> Mappings { get; } = new List<(string, string)>();

        public void Add(string sourceColumn, string destinationColumn) => Mappings.Add((sourceColumn, destinationColumn));
    }
}
