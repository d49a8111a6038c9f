// Stand-in for Microsoft.Data.SqlClient (SQL Server does not run here): the parts of SQL Server's
// dialect that the project sends, carried over to SQLite. A two-part name [schema].[table] becomes
// the one SQLite table "schema.table"; INFORMATION_SCHEMA views are answered from SQLite's own
// catalogue; IF NOT EXISTS (...) guards, (MAX) lengths, CLUSTERED and ALTER TABLE forms that SQLite
// lacks are emulated.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    /// <summary>
    /// Carries SQL Server statements over to SQLite. CreateCommand rewrites names and syntax, and
    /// when INFORMATION_SCHEMA is read it first refills temporary tables for those views from
    /// SQLite's catalogue. ExecuteNonQuery evaluates IF NOT EXISTS guards separately and turns
    /// ALTER TABLE into a rebuild of the table. Every command made here joins the connection's open
    /// transaction.
    /// </summary>
    internal static class SqlServerDialect
    {
        /// <summary>
        /// Only bracketed two-part names are rewritten; an unbracketed schema.table reaches SQLite
        /// unchanged, and SQLite reads its first part as a database name.
        /// </summary>
        private static readonly Regex TwoPartName = new Regex(@"\[((?:[^\]]|\]\])+)\]\.\[((?:[^\]]|\]\])+)\]");
        private static readonly Regex InformationSchema = new Regex(@"\bINFORMATION_SCHEMA\.(\w+)", RegexOptions.IgnoreCase);
        private static readonly Regex IfNotExists = new Regex(@"^\s*IF\s+NOT\s+EXISTS\s*\((?<query>.*)\)\s*(?<statement>(INSERT|UPDATE|DELETE)\b.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex AlterTable = new Regex(@"^\s*ALTER\s+TABLE\s+""(?<table>[^""]+)""\s+(?<verb>ADD\s+CONSTRAINT|DROP\s+CONSTRAINT|ALTER\s+COLUMN|DROP\s+COLUMN|ADD)\s+(?<name>\[[^\]]+\]|\w+)\s*(?<rest>.*?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Constraint = new Regex(@"CONSTRAINT\s+(?<name>\[[^\]]+\]|""[^""]+""|\w+)\s+(?<type>PRIMARY\s+KEY|UNIQUE)\s*\((?<columns>[^)]*)\)", RegexOptions.IgnoreCase);

        /// <summary>
        /// The type name without its length, lower case: "nvarchar" for NVARCHAR(100).
        /// </summary>
        internal static string BaseType(string declaredType)
        {
            var type = declaredType ?? string.Empty;
            var open = type.IndexOf('(');
            return (open < 0 ? type : type.Substring(0, open)).Trim().ToLowerInvariant();
        }

        private static string Translate(string sql)
        {
            sql = TwoPartName.Replace(sql, m => "\"" + (Unquote(m.Groups[1].Value) + "." + Unquote(m.Groups[2].Value)).Replace("\"", "\"\"") + "\"");
            sql = InformationSchema.Replace(sql, m => "INFORMATION_SCHEMA_" + m.Groups[1].Value.ToUpperInvariant());
            sql = Regex.Replace(sql, @"\(\s*MAX\s*\)", "(-1)", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\b(NON)?CLUSTERED\b", string.Empty, RegexOptions.IgnoreCase);
        }

        private static string Unquote(string name) => name.StartsWith("[") || name.StartsWith("\"") ? name.Substring(1, name.Length - 2).Replace("]]", "]") : name;

        internal static SqliteCommand CreateCommand(SqlConnection connection, string sql)
        {
            var text = Translate(sql);

            if (text.Contains("INFORMATION_SCHEMA_"))
            {
                RefreshInformationSchema(connection);
            }

            return NewCommand(connection, text);
        }

        private static SqliteCommand NewCommand(SqlConnection connection, string text)
        {
            var command = connection.Inner.CreateCommand();
            command.CommandText = text;
            command.Transaction = connection.Transaction;
            return command;
        }

        private static void Run(SqlConnection connection, string text, params object[] values)
        {
            using var command = NewCommand(connection, text);

            for (var i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            }

            command.ExecuteNonQuery();
        }

        internal static int ExecuteNonQuery(SqlConnection connection, SqliteCommand command)
        {
            // Only a guard followed by one INSERT, UPDATE or DELETE is emulated, by running SELECT
            // EXISTS over the guarded query first; SQL Server accepts any statement after IF NOT
            // EXISTS.
            var guard = IfNotExists.Match(command.CommandText);

            if (guard.Success)
            {
                command.CommandText = "SELECT EXISTS (" + guard.Groups["query"].Value + ")";

                if (Convert.ToInt64(command.ExecuteScalar()) != 0)
                {
                    return 0;
                }

                command.CommandText = guard.Groups["statement"].Value;
            }

            var alter = AlterTable.Match(command.CommandText);

            if (alter.Success)
            {
                AlterByRebuild(connection, alter);
                return -1;
            }

            return command.ExecuteNonQuery();
        }

        private sealed class TableDefinition
        {
            public List<(string Name, string Definition)> Columns = new List<(string, string)>();
            public List<(string Name, string Type, string[] Columns)> Constraints = new List<(string, string, string[])>();
        }

        private static TableDefinition ReadTable(SqlConnection connection, string table)
        {
            var definition = new TableDefinition();

            using (var command = NewCommand(connection, "SELECT name, type, \"notnull\", dflt_value, pk FROM pragma_table_info(@p0) ORDER BY cid"))
            {
                command.Parameters.AddWithValue("@p0", table);
                using var reader = command.ExecuteReader();

                while (reader.Read())
                {
                    var text = $"[{reader.GetString(0)}] {reader.GetString(1)} {(reader.GetInt64(2) != 0 ? "NOT NULL" : "NULL")}";
                    definition.Columns.Add((reader.GetString(0), reader.IsDBNull(3) ? text : text + " DEFAULT " + reader.GetString(3)));
                }
            }

            definition.Constraints = ReadConstraints(connection, table);
            return definition;
        }

        /// <summary>
        /// The named PRIMARY KEY and UNIQUE constraints in the table's stored CREATE statement.
        /// </summary>
        private static List<(string Name, string Type, string[] Columns)> ReadConstraints(SqlConnection connection, string table)
        {
            using var command = NewCommand(connection, "SELECT sql FROM sqlite_master WHERE name = @p0");
            command.Parameters.AddWithValue("@p0", table);

            return Constraint.Matches(Convert.ToString(command.ExecuteScalar()) ?? string.Empty)
                .Select(m => (Unquote(m.Groups["name"].Value), Regex.Replace(m.Groups["type"].Value.ToUpperInvariant(), @"\s+", " "),
                    m.Groups["columns"].Value.Split(',').Select(c => Unquote(c.Trim())).ToArray()))
                .ToList();
        }

        /// <summary>
        /// SQLite cannot change a column or a constraint in place, so the table is made again with
        /// the change and its rows copied over.
        /// </summary>
        private static void AlterByRebuild(SqlConnection connection, Match alter)
        {
            var table = alter.Groups["table"].Value;
            var name = Unquote(alter.Groups["name"].Value);
            var rest = alter.Groups["rest"].Value;
            var definition = ReadTable(connection, table);
            var kept = definition.Columns.Select(c => c.Name).ToList();

            switch (Regex.Replace(alter.Groups["verb"].Value.ToUpperInvariant(), @"\s+", " "))
            {
                case "ADD":
                    definition.Columns.Add((name, $"[{name}] {rest}"));
                    break;
                case "ALTER COLUMN":
                    definition.Columns[definition.Columns.FindIndex(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase))] = (name, $"[{name}] {rest}");
                    break;
                case "DROP COLUMN":
                    definition.Columns.RemoveAll(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                    kept.RemoveAll(c => c.Equals(name, StringComparison.OrdinalIgnoreCase));
                    break;
                case "ADD CONSTRAINT":
                    var added = Constraint.Match("CONSTRAINT [" + name + "] " + rest);
                    definition.Constraints.Add((name, Regex.Replace(added.Groups["type"].Value.ToUpperInvariant(), @"\s+", " "),
                        added.Groups["columns"].Value.Split(',').Select(c => Unquote(c.Trim())).ToArray()));
                    break;
                default:
                    definition.Constraints.RemoveAll(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                    break;
            }

            var parts = definition.Columns.Select(c => c.Definition)
                .Concat(definition.Constraints.Select(c => $"CONSTRAINT [{c.Name}] {c.Type} ({string.Join(", ", c.Columns.Select(k => "[" + k + "]"))})"));
            var copied = string.Join(", ", kept.Select(c => "[" + c + "]"));
            var quoted = "\"" + table.Replace("\"", "\"\"") + "\"";
            var rebuilt = "\"" + (table + ".rebuild").Replace("\"", "\"\"") + "\"";

            // Only column names, types, nullability and defaults, plus named PRIMARY KEY and
            // UNIQUE constraints, reach the new table. Other constraints, indexes and triggers go
            // with the old table's DROP, whereas SQL Server alters in place and keeps them.
            Run(connection, $"CREATE TABLE {rebuilt} ({string.Join(", ", parts)})");
            Run(connection, $"INSERT INTO {rebuilt} ({copied}) SELECT {copied} FROM {quoted}");
            Run(connection, $"DROP TABLE {quoted}");
            Run(connection, $"ALTER TABLE {rebuilt} RENAME TO {quoted}");
        }

        /// <summary>
        /// Fills the INFORMATION_SCHEMA views the project reads as temporary tables, from SQLite's
        /// catalogue: tables named "schema.table", their declared SQL Server types and named constraints.
        /// </summary>
        private static void RefreshInformationSchema(SqlConnection connection)
        {
            Run(connection, @"DROP TABLE IF EXISTS temp.INFORMATION_SCHEMA_TABLES; DROP TABLE IF EXISTS temp.INFORMATION_SCHEMA_COLUMNS;
                DROP TABLE IF EXISTS temp.INFORMATION_SCHEMA_TABLE_CONSTRAINTS; DROP TABLE IF EXISTS temp.INFORMATION_SCHEMA_KEY_COLUMN_USAGE;
                CREATE TEMP TABLE INFORMATION_SCHEMA_TABLES (TABLE_SCHEMA NVARCHAR, TABLE_NAME NVARCHAR, TABLE_TYPE NVARCHAR);
                CREATE TEMP TABLE INFORMATION_SCHEMA_COLUMNS (TABLE_SCHEMA NVARCHAR, TABLE_NAME NVARCHAR, COLUMN_NAME NVARCHAR, ORDINAL_POSITION INT,
                    COLUMN_DEFAULT NVARCHAR, IS_NULLABLE NVARCHAR, DATA_TYPE NVARCHAR, CHARACTER_MAXIMUM_LENGTH INT, NUMERIC_PRECISION TINYINT, NUMERIC_SCALE INT);
                CREATE TEMP TABLE INFORMATION_SCHEMA_TABLE_CONSTRAINTS (CONSTRAINT_NAME NVARCHAR, TABLE_SCHEMA NVARCHAR, TABLE_NAME NVARCHAR, CONSTRAINT_TYPE NVARCHAR);
                CREATE TEMP TABLE INFORMATION_SCHEMA_KEY_COLUMN_USAGE (CONSTRAINT_NAME NVARCHAR, TABLE_SCHEMA NVARCHAR, TABLE_NAME NVARCHAR, COLUMN_NAME NVARCHAR, ORDINAL_POSITION INT);");

            var tables = new List<(string Name, string Type)>();

            // Only tables whose names hold a dot, the form two-part names are stored in, appear in
            // these views.
            using (var command = NewCommand(connection, "SELECT name, type FROM main.sqlite_master WHERE type IN ('table', 'view') AND instr(name, '.') > 0"))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    tables.Add((reader.GetString(0), reader.GetString(1)));
                }
            }

            foreach (var (table, type) in tables)
            {
                var dot = table.IndexOf('.');
                var schema = table.Substring(0, dot);
                var name = table.Substring(dot + 1);

                Run(connection, "INSERT INTO INFORMATION_SCHEMA_TABLES VALUES (@p0, @p1, @p2)", schema, name, type == "view" ? "VIEW" : "BASE TABLE");

                using (var command = NewCommand(connection, "SELECT name, type, \"notnull\", dflt_value FROM pragma_table_info(@p0) ORDER BY cid"))
                {
                    command.Parameters.AddWithValue("@p0", table);
                    using var reader = command.ExecuteReader();

                    for (var position = 1; reader.Read(); position++)
                    {
                        var declared = reader.GetString(1);
                        var dataType = BaseType(declared);
                        var size = Regex.Match(declared, @"\(\s*(-?\d+)\s*(?:,\s*(\d+)\s*)?\)");
                        var hasLength = dataType.Contains("char") || dataType.Contains("binary");
                        var isDecimal = dataType == "decimal" || dataType == "numeric";

                        // NUMERIC_PRECISION and NUMERIC_SCALE are filled only for decimal and
                        // numeric; SQL Server also gives them for int, float and the other numeric
                        // types.
                        Run(connection, "INSERT INTO INFORMATION_SCHEMA_COLUMNS VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)",
                            schema, name, reader.GetString(0), position, reader.IsDBNull(3) ? null : reader.GetString(3),
                            reader.GetInt64(2) != 0 ? "NO" : "YES", dataType,
                            hasLength ? (size.Success ? int.Parse(size.Groups[1].Value) : 1) : null,
                            isDecimal ? (size.Success ? int.Parse(size.Groups[1].Value) : 18) : null,
                            isDecimal ? (size.Groups[2].Success ? int.Parse(size.Groups[2].Value) : 0) : null);
                    }
                }

                // Only named PRIMARY KEY and UNIQUE constraints are listed; SQL Server also
                // reports FOREIGN KEY and CHECK constraints here.
                foreach (var constraint in ReadConstraints(connection, table))
                {
                    Run(connection, "INSERT INTO INFORMATION_SCHEMA_TABLE_CONSTRAINTS VALUES (@p0, @p1, @p2, @p3)", constraint.Name, schema, name, constraint.Type);

                    for (var i = 0; i < constraint.Columns.Length; i++)
                    {
                        Run(connection, "INSERT INTO INFORMATION_SCHEMA_KEY_COLUMN_USAGE VALUES (@p0, @p1, @p2, @p3, @p4)", constraint.Name, schema, name, constraint.Columns[i], i + 1);
                    }
                }
            }
        }
    }
}
