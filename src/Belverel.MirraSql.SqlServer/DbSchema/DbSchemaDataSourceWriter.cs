using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using Belverel.DataSync;
using Belverel.DataSync.Engine;
using Belverel.DataSync.Interfaces;

namespace Belverel.MirraSql.SqlServer.DbSchema
{
    /// <summary>
    /// Turns added, changed and deleted schema rows into DDL on the destination reader's table:
    /// constraints are dropped first, then columns dropped, changed and added, then constraints
    /// added; a missing table is created with its columns and constraints.
    /// </summary>
    public class DbSchemaDataSourceWriter : IDataSourceWriter
    {
        public DataCompare DataCompare { get; set; }

        public void Execute(List<DataCompareItem> addedItems, List<DataCompareItem> changedItems, List<DataCompareItem> deletedItems, IDataSourceReader dataSource, IDataSynchronizationStatus status)
        {
            var reader = (DbSchemaDataSourceReader)dataSource;
            var added = (addedItems ?? new List<DataCompareItem>()).Select(i => i.Row).ToList();
            var changed = (changedItems ?? new List<DataCompareItem>()).Select(i => i.Row).ToList();
            var deleted = (deletedItems ?? new List<DataCompareItem>()).Select(i => i.Row).ToList();
            var table = Quote(reader.SchemaName) + "." + Quote(reader.TableName);
            var statements = new List<string>();

            using var connection = new SqlConnection(reader.ConnectionString.GetConnectionString());
            connection.Open();

            statements.AddRange(deleted.Concat(changed).Where(IsConstraint).Select(r => $"ALTER TABLE {table} DROP CONSTRAINT {Quote(r["Name"])}"));
            statements.AddRange(deleted.Where(r => !IsConstraint(r)).Select(r => $"ALTER TABLE {table} DROP COLUMN {Quote(r["Name"])}"));

            if (TableExists(connection, reader))
            {
                statements.AddRange(changed.Where(r => !IsConstraint(r)).Select(r => $"ALTER TABLE {table} ALTER COLUMN {ColumnDefinition(r, false)}"));
                statements.AddRange(added.Where(r => !IsConstraint(r)).Select(r => $"ALTER TABLE {table} ADD {ColumnDefinition(r, true)}"));
                statements.AddRange(added.Concat(changed).Where(IsConstraint).Select(r => $"ALTER TABLE {table} ADD {ConstraintDefinition(r)}"));
            }
            else
            {
                var parts = added.Where(r => !IsConstraint(r)).Select(r => ColumnDefinition(r, true)).Concat(added.Where(IsConstraint).Select(ConstraintDefinition));
                statements.Add($"CREATE TABLE {table} ({string.Join(", ", parts)})");
            }

            foreach (var sql in statements)
            {
                if (reader.OutputSqlTrace)
                {
                    reader.Log?.LogEvent(LogSeverity.Information, nameof(DbSchemaDataSourceReader), sql);
                }

                if (!reader.DoNotExecute)
                {
                    using var command = new SqlCommand(sql, connection);
                    command.ExecuteNonQuery();
                }
            }
        }

        private static bool TableExists(SqlConnection connection, DbSchemaDataSourceReader reader)
        {
            using var command = new SqlCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = @p0 AND TABLE_NAME = @p1", connection);
            command.Parameters.AddWithValue("@p0", reader.SchemaName);
            command.Parameters.AddWithValue("@p1", reader.TableName);
            return Convert.ToInt32(command.ExecuteScalar()) > 0;
        }

        private static bool IsConstraint(DataTableStoreRow row) => (string)row["ObjectType"] == "TABLE_CONSTRAINT";

        private static string Quote(object name) => "[" + ((string)name).Replace("]", "]]") + "]";

        /// <summary>
        /// A default is only given where a column is made, as ALTER COLUMN takes none.
        /// </summary>
        private static string ColumnDefinition(DataTableStoreRow row, bool withDefault)
        {
            var columnDefault = row["ColumnDefault"] as string;
            var definition = $"{Quote(row["Name"])} {ToSqlType(row)} {((bool)row["NotNull"] ? "NOT NULL" : "NULL")}";
            return withDefault && columnDefault != null && columnDefault != "None" ? definition + " DEFAULT " + columnDefault : definition;
        }

        private static string ConstraintDefinition(DataTableStoreRow row)
        {
            var kind = (bool)row["IsPrimaryKey"] ? "PRIMARY KEY" : "UNIQUE";
            var clustered = (bool)row["IsClustered"] ? "CLUSTERED" : "NONCLUSTERED";
            var columns = ((string[])row["Columns"] ?? Array.Empty<string>()).Select(Quote);
            return $"CONSTRAINT {Quote(row["Name"])} {kind} {clustered} ({string.Join(", ", columns)})";
        }

        private static string ToSqlType(DataTableStoreRow row)
        {
            switch ((string)row["DataType"])
            {
                case "TinyInt": return "TINYINT";
                case "Integer": return "INT";
                case "BigInteger": return "BIGINT";
                case "Double": return "FLOAT";
                case "Decimal": return $"DECIMAL({row["Precision"]}, {row["Scale"]})";
                case "Boolean": return "BIT";
                case "DateTime": return "DATETIME";
                case "VarString": return $"NVARCHAR({row["Length"]})";
                case "UniqueIdentifier": return "UNIQUEIDENTIFIER";
                case "Blob": return "VARBINARY(MAX)";
                case "Timestamp": return "ROWVERSION";
                default: return "NVARCHAR(MAX)";
            }
        }
    }
}
