/*
 * Test helpers that give each caller a new database under its own temporary folder, run SQL
 * against it, and gather log output. NewDestination builds on NewDatabase, which builds on
 * NewFolder. Query binds parameters the same way Exec passes them. ListLog keeps only severity,
 * source and message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Belverel.DataSync.Interfaces;
using Belverel.MirraSql.SqlServer;
using Microsoft.Data.SqlClient;

namespace MirraSql.Tests
{
    /// <summary>
    /// Temporary SQLite databases behind the SQL Server stand-in, and a log that keeps its lines.
    /// </summary>
    internal static class TestSupport
    {
        public static readonly NoOpSecurityService Security = new NoOpSecurityService();

        public static string NewFolder()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call gets a separate
            // folder.
            var folder = Path.Combine(Path.GetTempPath(), "mirrasql-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string NewDatabase() => $"Data Source={Path.Combine(NewFolder(), "db.sqlite")};Pooling=False";

        /// <summary>
        /// A destination holding the tracking table from the shipped schema file, in the given schema.
        /// </summary>
        public static string NewDestination(string schema)
        {
            var cs = NewDatabase();
            // The script is read from the sql folder beside the test binaries, and every "[dbo]"
            // is swapped, so schema "sales" turns [dbo].X into [sales].X.
            SqlDataSourceReader.ExecuteNonQuery(cs, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sql", "SyncVersion.sql")).Replace("[dbo]", $"[{schema}]"));
            return cs;
        }

        public static void Exec(string cs, string sql, params object[] values) => SqlDataSourceReader.ExecuteNonQuery(cs, sql, values);

        public static List<object[]> Query(string cs, string sql, params object[] values)
        {
            var rows = new List<object[]>();
            using var connection = new SqlConnection(cs);
            connection.Open();
            using var command = new SqlCommand(sql, connection);

            // Values bind by position: the first value is @p0, the second @p1, so the SQL text
            // must use those names.
            for (var i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i]);
            }

            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                // Every column is copied by ordinal into a new array, so rows stay usable after
                // the reader is disposed.
                for (var i = 0; i < row.Length; i++) row[i] = reader[i];
                rows.Add(row);
            }

            return rows;
        }
    }

    internal sealed class ListLog : IDataSourceLog
    {
        public List<string> Lines { get; } = new List<string>();

        public int ErrorCount { get; private set; }

        public void LogEvent(LogSeverity severity, string source, string message, string stacktrace, string context)
        {
            // Only Error severity raises the count, but every severity adds a line.
            if (severity == LogSeverity.Error) ErrorCount++;
            // For example, an error from source "Sync" with message "failed" becomes "[Error] Sync
            // failed". The stack trace and context are dropped.
            lock (Lines) Lines.Add($"[{severity}] {source} {message}");
        }
    }
}
