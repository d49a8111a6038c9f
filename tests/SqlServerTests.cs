/*
 * Runs the SQL Server readers, writers and sync jobs against databases that TestSupport creates.
 * The usual source is an orders table with mixed column types. DatabaseSyncJob tests copy the
 * schema and the rows, then rerun after updates, deletes, inserts and an added column. Other tests
 * drive SynchronisationOperation directly: to compare table definitions through
 * DbSchemaDataSourceReader, to write rows without bulk copy, to read by a set of keys, and to
 * store a static list of names. Orders renders every row with the type of each value, so two
 * databases can be compared as one string.
 */
using System;
using System.Linq;
using Belverel.DataSync;
using Belverel.MirraSql.SqlServer;
using Belverel.MirraSql.SqlServer.DbSchema;
using Microsoft.Data.SqlClient;
using Xunit;

namespace MirraSql.Tests
{
    public class SqlServerTests
    {
        /// <summary>
        /// Eight columns, among them a Guid key, MAX text, BIGINT, DECIMAL(16,4), BIT and DATETIME,
        /// with PK_orders clustered on id.
        /// </summary>
        private const string OrdersTable = @"CREATE TABLE [dbo].[orders] ([id] UNIQUEIDENTIFIER NOT NULL, [title] NVARCHAR(100) NOT NULL,
            [notes] NVARCHAR(MAX) NULL, [qty] INT NOT NULL, [big] BIGINT NOT NULL, [price] DECIMAL(16,4) NOT NULL, [paid] BIT NOT NULL,
            [placed] DATETIME NOT NULL, CONSTRAINT [PK_orders] PRIMARY KEY CLUSTERED ([id]))";

        /// <summary>
        /// Static Guids let AddOrder and later updates and deletes refer to the same rows.
        /// </summary>
        private static readonly Guid First = Guid.NewGuid(), Second = Guid.NewGuid(), Third = Guid.NewGuid();

        private static string NewSource()
        {
            var cs = TestSupport.NewDatabase();
            TestSupport.Exec(cs, OrdersTable);
            // 10_000_000_000 is outside the int range, so big must round-trip as a long.
            AddOrder(cs, First, "first", null, 1, 10_000_000_000L, 12.3456m, true);
            AddOrder(cs, Second, "second", "a note", 2, 2, 0.5m, false);
            AddOrder(cs, Third, "third", "more", 3, 3, 1000m, true);
            return cs;
        }

        private static void AddOrder(string cs, Guid id, string title, string notes, int qty, long big, decimal price, bool paid)
        {
            // qty also sets the day of May in placed: qty 3 gives 3 May 2024 10:30, so qty must
            // stay between 1 and 31.
            TestSupport.Exec(cs, "INSERT INTO [dbo].[orders] ([id], [title], [notes], [qty], [big], [price], [paid], [placed]) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
                id, title, notes, qty, big, price, paid, new DateTime(2024, 5, qty, 10, 30, 0));
        }

        /// <summary>
        /// Each value carries its runtime type name, so a column that arrives with a different type
        /// makes the strings differ even when the text matches.
        /// </summary>
        private static string Orders(string cs) => string.Join("\n", TestSupport.Query(cs, "SELECT * FROM [dbo].[orders] ORDER BY [qty]")
            .Select(r => string.Join("|", r.Select(v => $"{v}:{v.GetType().Name}"))));

        private static SynchronisationOperationResult Sync(string source, string dest, ListLog log = null)
        {
            return new DatabaseSyncJob(TestSupport.Security, log ?? new ListLog(), source, dest, "dbo", "orders").Run();
        }

        [Fact]
        public void DatabaseSyncJobCreatesTheTableCopiesRowsAndThenOnlyChanges()
        {
            var source = NewSource();
            var dest = TestSupport.NewDatabase();

            var schemaOnly = new DatabaseSyncJob(TestSupport.Security, new ListLog(), source, dest, "dbo", "orders");
            // With data sync off, the table is created in the destination but holds no rows.
            schemaOnly.SetRunDataSync(false);
            Assert.True(schemaOnly.Run().CompletedSuccessfully);
            Assert.Equal(0, SqlDataSourceReader.GetTableCount(dest, "dbo", "orders"));

            var first = Sync(source, dest);
            Assert.True(first.CompletedSuccessfully);
            Assert.Equal(3, first.AddCount);
            Assert.Equal(Orders(source), Orders(dest));
            // The id column arrives as Guid, not as text.
            Assert.Contains("Guid", Orders(dest));

            var log = new ListLog();
            var second = Sync(source, dest, log);
            Assert.Equal((0, 0, 0), (second.AddCount, second.UpdateCount, second.DeleteCount));
            // Nothing changed, so no rows move and "No Change detected" appears exactly twice in
            // the log.
            Assert.Equal(2, log.Lines.Count(l => l.Contains("No Change detected")));

            TestSupport.Exec(source, "UPDATE [dbo].[orders] SET [title] = @p0 WHERE [id] = @p1", "changed", First);
            TestSupport.Exec(source, "DELETE FROM [dbo].[orders] WHERE [id] = @p0", Second);
            AddOrder(source, Guid.NewGuid(), "fourth", null, 4, 4, 4m, false);

            var third = Sync(source, dest);
            // One update (First), one delete (Second) and one add (fourth).
            Assert.Equal((1, 1, 1), (third.AddCount, third.UpdateCount, third.DeleteCount));
            Assert.Equal(Orders(source), Orders(dest));

            // A new nullable region column is added to the source and filled in; after the next
            // sync the destination rows match, new column included.
            TestSupport.Exec(source, "ALTER TABLE [dbo].[orders] ADD [region] NVARCHAR(20) NULL");
            TestSupport.Exec(source, "UPDATE [dbo].[orders] SET [region] = @p0", "north");
            Sync(source, dest);
            Assert.Equal(Orders(source), Orders(dest));
        }

        private static string SchemaRows(string cs, string table = "orders")
        {
            var reader = new DbSchemaDataSourceReader(TestSupport.Security, cs, "dbo", table);
            // Each schema row is flattened to pipe-separated values in map order, with string[]
            // cells joined by commas, so constraint columns read as "title,qty".
            return string.Join("\n", reader.GetDataTable().Rows.Select(r => string.Join("|", reader.GetDefaultDataSchema().Map
                .Select(c => r[c.ColumnName] is string[] list ? string.Join(",", list) : r[c.ColumnName]))));
        }

        [Fact]
        public void TheSchemaReaderDescribesTheTableAndItsWriterMakesTheSameOne()
        {
            var source = NewSource();
            TestSupport.Exec(source, "ALTER TABLE [dbo].[orders] ADD CONSTRAINT [UQ_orders_title] UNIQUE NONCLUSTERED ([title], [qty])");
            var rows = SchemaRows(source).Split('\n');

            // Each expected line is one row of the schema reader: columns carry their type and
            // sizes, and constraints list their columns in the last field.
            Assert.Contains("dbo|TABLE_COLUMN|orders|id|UniqueIdentifier|-1|0|0|True|None|False|True|True|True||", rows);
            Assert.Contains("dbo|TABLE_COLUMN|orders|title|VarString|100|0|0|True|None|False|False|False|True||", rows);
            Assert.Contains("dbo|TABLE_COLUMN|orders|notes|Text|-1|0|0|False|None|False|False|False|False||", rows);
            Assert.Contains("dbo|TABLE_COLUMN|orders|price|Decimal|-1|16|4|True|None|False|False|False|False||", rows);
            Assert.Contains("dbo|TABLE_COLUMN|orders|big|BigInteger|-1|0|0|True|None|False|False|False|False||", rows);
            Assert.Contains("dbo|TABLE_CONSTRAINT|orders|PK_orders||0|0|0|False||False|True|True|True||id", rows);
            Assert.Contains("dbo|TABLE_CONSTRAINT|orders|UQ_orders_title||0|0|0|False||False|False|False|True||title,qty", rows);

            var dest = TestSupport.NewDatabase();
            var log = new ListLog();
            // With DoNotExecute and OutputSqlTrace set, the SQL the writer would run is logged but
            // not run, so the destination stays empty.
            var traced = new DbSchemaDataSourceReader(TestSupport.Security, dest, "dbo", "orders") { EnableDelete = true, OutputSqlTrace = true, DoNotExecute = true };
            new SynchronisationOperation { Log = log }.Execute(new SynchronisationProject
            {
                SourceData = new DbSchemaDataSourceReader(TestSupport.Security, source, "dbo", "orders"),
                DestData = traced,
                Map = traced.GetDefaultDataSchema()
            });
            Assert.Contains(log.Lines, l => l.Contains("CREATE TABLE [dbo].[orders] ([id] UNIQUEIDENTIFIER NOT NULL") && l.Contains("CONSTRAINT [PK_orders] PRIMARY KEY CLUSTERED ([id])"));
            Assert.Empty(SqlDataSourceReader.GetTables(dest, "dbo"));

            // The existing destination table differs: a shorter nullable title, an extra column
            // and a differently named key. After one sync, the schema reader sees the same
            // definition on both sides.
            TestSupport.Exec(dest, "CREATE TABLE [dbo].[orders] ([id] UNIQUEIDENTIFIER NOT NULL, [title] NVARCHAR(50) NULL, [extra] INT NULL, CONSTRAINT [PK_old] PRIMARY KEY ([id]))");
            AddOrder(source, Guid.NewGuid(), "fourth", null, 4, 4, 4m, false);
            Assert.True(Sync(source, dest).CompletedSuccessfully);
            Assert.Equal(SchemaRows(source), SchemaRows(dest));
            Assert.Equal(Orders(source), Orders(dest));

            log = new ListLog();
            // A further sync with nothing changed counts 0 and logs "No Change detected" twice.
            Assert.Equal(0, Sync(source, dest, log).TotalCount);
            Assert.Equal(2, log.Lines.Count(l => l.Contains("No Change detected")));
        }

        [Fact]
        public void AMissingTableOrABadConnectionStringFails()
        {
            var source = NewSource();

            // A source table that does not exist surfaces as a SqlException thrown from Run, not
            // as a failed result.
            Assert.Throws<SqlException>(() => new DatabaseSyncJob(TestSupport.Security, new ListLog(), source, TestSupport.NewDatabase(), "dbo", "missing").Run());
            Assert.Throws<ArgumentException>(() => Sync("Server=nowhere;Initial Catalog=orders", TestSupport.NewDatabase()));
        }

        [Fact]
        public void TheRowWriterCopiesChangesWithoutBulkCopy()
        {
            var source = NewSource();
            var dest = TestSupport.NewDatabase();
            TestSupport.Exec(dest, OrdersTable);
            // The destination holds Second under an old title and a row the source lacks, so the
            // sync must update one row, delete one and add the other two.
            AddOrder(dest, Second, "old title", null, 2, 2, 0.5m, false);
            AddOrder(dest, Guid.NewGuid(), "gone", null, 9, 9, 9m, false);

            var sourceReader = new SqlDataSourceReader(TestSupport.Security, source, "dbo", "orders");
            // EnableDelete allows the extra row to be removed; UseSqlBulkCopy false makes
            // GetWriter return SqlDataSourceWriter, as checked below.
            var destReader = new SqlDataSourceReader(TestSupport.Security, dest, "dbo", "orders") { EnableDelete = true, UseSqlBulkCopy = false };
            var result = new SynchronisationOperation().Execute(new SynchronisationProject
            {
                SourceData = sourceReader,
                DestData = destReader,
                Map = destReader.GetDefaultDataSchema().ToAutoMap(sourceReader.GetDefaultDataSchema())
            });

            Assert.IsType<SqlDataSourceWriter>(destReader.GetWriter());
            Assert.Equal((2, 1, 1), (result.AddCount, result.UpdateCount, result.DeleteCount));
            Assert.Equal(Orders(source), Orders(dest));
        }

        [Fact]
        public void TheKeyedIncrementalReadReturnsOnlyTheSourceKeys()
        {
            var dest = TestSupport.NewDatabase();
            TestSupport.Exec(dest, "CREATE TABLE [dbo].[items] ([id] INT NOT NULL, [name] NVARCHAR(20) NULL, CONSTRAINT [PK_items] PRIMARY KEY ([id]))");
            for (var i = 0; i < 1200; i++) TestSupport.Exec(dest, "INSERT INTO [dbo].[items] VALUES (@p0, @p1)", i, "item " + i);

            var reader = new SqlDataSourceReader(TestSupport.Security, dest, "dbo", "items");
            reader.Initialize(reader.GetDefaultDataSchema(), DataSchemaSide.DataSourceB);
            // The keys are the 600 even ids plus 5000, which has no row.
            var keys = Enumerable.Range(0, 1200).Where(i => i % 2 == 0).Select(i => (object)i).Concat(new object[] { 5000 }).ToList();
            // Reading with a key set returns only rows whose id is in the list; 5000 adds nothing.
            var table = reader.GetDataTable(reader.SchemaMap.GetDataTable(), new DataTableKeySet(reader.SchemaMap.GetUniqueColumns(), keys));

            Assert.Equal(600, table.Rows.Count);
            Assert.All(table.Rows, r => Assert.Equal(0, (int)r["id"] % 2));

            // CommandWhere narrows the read further to ids 1 and 2, and only 2 is among the keys.
            reader.CommandWhere = "WHERE [id] = 1 OR [id] = 2";
            table = reader.GetDataTable(reader.SchemaMap.GetDataTable(), new DataTableKeySet(reader.SchemaMap.GetUniqueColumns(), keys));
            Assert.Equal(2, (int)Assert.Single(table.Rows)["id"]);
        }

        [Fact]
        public void TableHelpersListCountAndRunSql()
        {
            var cs = TestSupport.NewDatabase();
            TestSupport.Exec(cs, "CREATE TABLE [dbo].[zeta] ([id] INT NOT NULL)");
            TestSupport.Exec(cs, "CREATE TABLE [dbo].[alpha] ([id] INT NOT NULL)");
            TestSupport.Exec(cs, "CREATE TABLE [other].[beta] ([id] INT NOT NULL)");
            TestSupport.Exec(cs, "CREATE VIEW [dbo].[view1] AS SELECT 1 AS [id]");
            // Values bind to @p0 and @p1 by position, and the call returns the number of affected
            // rows.
            Assert.Equal(2, SqlDataSourceReader.ExecuteNonQuery(cs, "INSERT INTO [dbo].[alpha] VALUES (@p0), (@p1)", 1, 2));

            // Only the base tables of the named schema come back, here in name order: not the
            // other schema's table and not the view.
            Assert.Equal(new[] { "alpha", "zeta" }, SqlDataSourceReader.GetTables(cs, "dbo"));
            Assert.Equal(2, SqlDataSourceReader.GetTableCount(cs, "dbo", "alpha"));
            // ExecuteScalar returns the sum 1 + 2 = 3.
            Assert.Equal(3, SqlDataSourceReader.ExecuteScalar(cs, "SELECT SUM([id]) FROM [dbo].[alpha]"));
        }

        [Fact]
        public void AnEmptySourceTableIsNotSynchronised()
        {
            var source = TestSupport.NewDatabase();
            TestSupport.Exec(source, OrdersTable);
            var dest = TestSupport.NewDatabase();

            // A source table with no rows makes the sync fail, and no table is created in the
            // destination.
            Assert.False(Sync(source, dest).CompletedSuccessfully);
            Assert.Empty(SqlDataSourceReader.GetTables(dest, "dbo"));
        }

        [Fact]
        public void ConnectionNamesBecomeOneRowEach()
        {
            var dest = TestSupport.NewDatabase();
            // The key is both columns together; each name from the static provider becomes a row
            // that pairs the file name with that name.
            TestSupport.Exec(dest, "CREATE TABLE [dbo].[connections] ([SqlCxnString] NVARCHAR(200) NOT NULL, [Name] NVARCHAR(50) NOT NULL, CONSTRAINT [PK_connections] PRIMARY KEY ([SqlCxnString], [Name]))");
            var source = new StaticDataReaderProvider("saved.json", new[] { "alpha", "beta", "gamma" });
            var destReader = new SqlDataSourceReader(TestSupport.Security, dest, "dbo", "connections");

            var result = new SynchronisationOperation().Execute(new SynchronisationProject
            {
                SourceData = source,
                DestData = destReader,
                Map = destReader.GetDefaultDataSchema().ToAutoMap(source.GetDefaultDataSchema())
            });

            Assert.Equal(3, result.AddCount);
            // Each stored row reads as file name and name, sorted by name.
            Assert.Equal(new[] { "saved.json|alpha", "saved.json|beta", "saved.json|gamma" },
                TestSupport.Query(dest, "SELECT * FROM [dbo].[connections] ORDER BY [Name]").Select(r => $"{r[0]}|{r[1]}"));
        }
    }
}
