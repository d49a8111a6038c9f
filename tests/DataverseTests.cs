/*
 * Tests the Dataverse readers and sync job against a copy of an org.json organisation file, using
 * a connection string whose Url is that file's path, with SQL destinations supplied by
 * TestSupport. Verify reaches the program's private VerifyConnections through reflection. Run
 * builds one DataverseSyncJob per table, and all of those jobs write to one shared log file. The
 * main test runs steps in order on the same destination: it verifies, copies the schema only,
 * copies the data, reruns with nothing changed, then edits the JSON file and reruns with
 * versioning. The remaining tests check the table list, the table statistics, the schema mapping
 * and paged reading.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using Belverel.DataSync;
using Belverel.DataSync.Interfaces;
using Belverel.MirraSql.Dataverse;
using Belverel.MirraSql.SqlServer;
using Xunit;

namespace MirraSql.Tests
{
    public class DataverseTests
    {
        /// <summary>
        /// Passed as the table argument of VerifyConnections.
        /// </summary>
        private const string VerifyTable = "-557728311";

        /// <summary>
        /// A copy of the test organisation, so a test can change its rows.
        /// </summary>
        private static string NewOrganisation(out string path)
        {
            // Each call copies the file into a new folder, so a test that edits rows leaves other
            // tests' data alone.
            path = Path.Combine(TestSupport.NewFolder(), "org.json");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "org.json"), path);
            // The connection string points Url at the copy; the out path lets the caller edit that
            // same file.
            return "AuthType=OAuth;Url=" + path;
        }

        private static SynchronisationOperationResult Verify(string dest, IDataSourceLog log)
        {
            // VerifyConnections is a non-public static method of the Program type in the SyncCli
            // assembly, so it can only be reached by reflection.
            var verify = typeof(SyncCli).Assembly.GetType("Program").GetMethod("VerifyConnections", BindingFlags.NonPublic | BindingFlags.Static);
            // Arguments in order: security, log, destination connection, profile "crm" and the
            // table.
            return (SynchronisationOperationResult)verify.Invoke(null, new object[] { TestSupport.Security, log, dest, "crm", VerifyTable });
        }

        /// <summary>
        /// What DoSynchronisation does after CheckExpiry for each table, in the profile crm with a page size of 2.
        /// </summary>
        private static SynchronisationOperationResult[] Run(string source, string dest, string logPath, bool versioned, params string[] tables)
        {
            // One writer is shared by every table's log, so every entry lands in one file; ToArray
            // forces all the jobs to run before the using disposes the writer.
            using var writer = new StreamWriter(logPath);
            return tables.Select(table =>
            {
                var log = new FileDataSourceLog(writer, table);
                var job = new DataverseSyncJob(TestSupport.Security, log, new ConsoleSyncStatus(log, table, "[1/1] " + table), source, dest, "crm", table, versioned);
                job.SetRunSchemaSync(true);
                job.SetRunDataSync(true);
                // With page size 2, the three account rows need more than one page.
                job.SetPageSize(2);
                return job.Run();
            }).ToArray();
        }

        [Fact]
        public void TheRunVerifiesThenCopiesTablesAndRerunsIncrementally()
        {
            var source = NewOrganisation(out var orgPath);
            var dest = TestSupport.NewDestination("crm");
            var logPath = Path.Combine(TestSupport.NewFolder(), "mirrasql.log");

            // A second verify against the same destination still succeeds and has a total count of
            // 0.
            Assert.True(Verify(dest, new ListLog()).CompletedSuccessfully);
            var again = Verify(dest, new ListLog());
            Assert.True(again.CompletedSuccessfully);
            Assert.Equal(0, again.TotalCount);

            // Schema-only run: with data sync off, the account table is created but stays empty.
            var schemaOnly = new DataverseSyncJob(TestSupport.Security, new ListLog(), new ConsoleSyncStatus(new ListLog(), "account", "account"), source, dest, "crm", "account", false);
            schemaOnly.SetRunDataSync(false);
            Assert.True(schemaOnly.Run().CompletedSuccessfully);
            Assert.Equal(0, SqlDataSourceReader.GetTableCount(dest, "crm", "account"));

            var first = Run(source, dest, logPath, false, "account", "contact");
            Assert.All(first, r => Assert.True(r.CompletedSuccessfully));
            // The first run adds three rows to each of account and contact.
            Assert.Equal(new[] { 3, 3 }, first.Select(r => r.AddCount));
            // The row with versionnumber 1001 is read back by type: lookup as Guid, option as int,
            // money as decimal, date-only as a midnight DateTime, flag as bool and owner type as
            // text.
            var contoso = TestSupport.Query(dest, "SELECT [name], [primarycontactid], [industrycode], [revenue], [foundedon], [donotemail], [owneridtype] FROM [crm].[account] WHERE [versionnumber] = @p0", 1001L).Single();
            Assert.Equal(new object[] { "Contoso", Guid.Parse("11111111-0000-0000-0000-000000000001"), 3, 1234.56m, new DateTime(2001, 2, 3), true, "systemuser" }, contoso);
            // SyncVersion keeps the highest version read per table (1003 for account, 503 for
            // contact) together with the row and added counts.
            Assert.Equal(new object[] { 1003L, 3, 3 }, TestSupport.Query(dest, "SELECT [Version], [RowCount], [Added] FROM [crm].[SyncVersion] WHERE [TableName] = @p0", "account").Single());
            Assert.Equal(503L, TestSupport.Query(dest, "SELECT [Version] FROM [crm].[SyncVersion] WHERE [TableName] = @p0", "contact").Single()[0]);
            var log = File.ReadAllText(logPath);
            Assert.Contains(" account Synchronization STARTED", log);
            Assert.Contains(" contact Synchronization STARTED", log);

            // With the data unchanged, an unversioned rerun changes nothing in either table.
            var unversioned = Run(source, dest, logPath, false, "account", "contact");
            Assert.All(unversioned, r => Assert.Equal(0, r.TotalCount));

            // Renaming the first account and raising its versionnumber to 1004 puts exactly one
            // row above the stored account version 1003.
            var org = JsonNode.Parse(File.ReadAllText(orgPath));
            var row = org["tables"]["account"]["rows"][0];
            row["name"] = "Contoso Ltd";
            row["versionnumber"] = 1004;
            File.WriteAllText(orgPath, org.ToJsonString());

            var versioned = Run(source, dest, logPath, true, "account", "contact");
            // The versioned run reads only rows above the stored version: one source row, one
            // update and no adds.
            Assert.Equal((1, 1, 0), (versioned[0].SourceRowCount, versioned[0].UpdateCount, versioned[0].AddCount));
            Assert.True(versioned[1].CompletedSuccessfully);
            // Contact has no row above 503, so its run logs that nothing changed and still
            // completes.
            Assert.Contains("No new changes since the last synchronisation.", File.ReadAllText(logPath));
            Assert.Equal("Contoso Ltd", TestSupport.Query(dest, "SELECT [name] FROM [crm].[account] WHERE [versionnumber] = @p0", 1004L).Single()[0]);
            // After the update, the stored account version moves to 1004.
            Assert.Equal(1004L, TestSupport.Query(dest, "SELECT [Version] FROM [crm].[SyncVersion] WHERE [TableName] = @p0", "account").Single()[0]);
        }

        [Fact]
        public void TheTableListCarriesVersionsAndDisablesWhatCannotSync()
        {
            var reader = new EntityListDataSourceReader(NewOrganisation(out _), "dbo", Array.Empty<string>());
            var rows = reader.GetDataTable().Rows.ToDictionary(r => (string)r["TableName"]);

            // All four tables appear, in this order, including msdyn_thing and note.
            Assert.Equal(new[] { "account", "contact", "msdyn_thing", "note" }, rows.Keys);
            Assert.Equal((1003L, 1), ((long)rows["account"]["VersionNumber"], (int)rows["account"]["Enabled"]));
            // msdyn_thing has no rows: its version is 0 and it is disabled.
            Assert.Equal((0L, 0), ((long)rows["msdyn_thing"]["VersionNumber"], (int)rows["msdyn_thing"]["Enabled"]));
            // note has no version: VersionNumber is null, the table is disabled and its error
            // message names versionnumber.
            Assert.Null(rows["note"]["VersionNumber"]);
            Assert.Equal(0, rows["note"]["Enabled"]);
            Assert.Contains("versionnumber", (string)rows["note"]["LastErrorMessage"]);
        }

        [Fact]
        public void TableInformationAnswersFromTheData()
        {
            var source = NewOrganisation(out _);

            // GetEntities returns account, contact and note but not msdyn_thing, which the table
            // list above does include.
            Assert.Equal(new[] { "account", "contact", "note" }, DataverseDataSourceReader.GetEntities(source));
            Assert.Equal(1, DataverseDataSourceReader.GetTableCount(source, "contact"));
            // For a table without rows, both the count and the last version number are 0.
            Assert.Equal(0, DataverseDataSourceReader.GetTableCount(source, "msdyn_thing"));
            // GetLastModified returns a UTC DateTime.
            Assert.Equal(new DateTime(2024, 3, 4, 5, 6, 7, DateTimeKind.Utc), DataverseDataSourceReader.GetLastModified(source, "account"));
            Assert.Equal(503L, DataverseDataSourceReader.GetLastVersionNumber(source, "contact"));
            Assert.Equal(0L, DataverseDataSourceReader.GetLastVersionNumber(source, "msdyn_thing"));
        }

        [Fact]
        public void TheSchemaMapsTypesAndLengthsAndLeavesOutDerivedAndUnreadableAttributes()
        {
            var schema = new DataverseDataSourceReader(TestSupport.Security, NewOrganisation(out _), "account").GetDefaultDataSchema();
            var items = schema.Map.ToDictionary(i => i.ColumnName);

            // accountid comes first in the map and is the only unique column.
            Assert.Equal("accountid", schema.Map[0].ColumnName);
            Assert.Equal(new[] { "accountid" }, schema.GetUniqueColumns().Select(c => c.ColumnName));
            // The derived primarycontactidname, secret and overwritetime are all left out of the
            // schema.
            Assert.DoesNotContain("primarycontactidname", items.Keys);
            Assert.DoesNotContain("secret", items.Keys);
            Assert.DoesNotContain("overwritetime", items.Keys);
            // name maps to a nullable string of length 160, and description gets length -1.
            Assert.Equal((typeof(string), 160, true), (items["name"].DataType, items["name"].Length, items["name"].AllowNull));
            Assert.Equal(-1, items["description"].Length);
            Assert.Equal((typeof(string), 100), (items["owneridtype"].DataType, items["owneridtype"].Length));
            // ownerid is a Guid that does not allow null.
            Assert.Equal((typeof(Guid), false), (items["ownerid"].DataType, items["ownerid"].AllowNull));
            Assert.Equal(typeof(Guid), items["primarycontactid"].DataType);
            Assert.Equal(typeof(int), items["industrycode"].DataType);
            Assert.Equal(typeof(decimal), items["revenue"].DataType);
            // The date-only foundedon uses the Date type, while modifiedon stays DateTime.
            Assert.Equal(typeof(Date), items["foundedon"].DataType);
            Assert.Equal(typeof(DateTime), items["modifiedon"].DataType);
            Assert.Equal(typeof(bool), items["donotemail"].DataType);
            Assert.Equal(typeof(long), items["versionnumber"].DataType);
        }

        [Fact]
        public void TheReaderPagesTruncatesLongTextAndKeepsMissingValuesEmpty()
        {
            var log = new ListLog();
            // PageSize 1 puts each of the three rows on its own page; Log receives any truncation
            // messages.
            var reader = new DataverseDataSourceReader(TestSupport.Security, NewOrganisation(out _), "account") { PageSize = 1, Log = log };
            var rows = reader.GetDataTable().Rows.ToDictionary(r => (long)r["versionnumber"]);

            Assert.Equal(3, rows.Count);
            // MaxOfVersionNumber keeps the highest versionnumber read, here 1003.
            Assert.Equal(1003L, reader.MaxOfVersionNumber);
            // A 179-character name is cut to the schema length of 160, and the log records both
            // lengths.
            Assert.Equal(160, ((string)rows[1003]["name"]).Length);
            Assert.Contains(log.Lines, l => l.Contains("Truncating value of column 'account.name' from length 179 to 160"));
            // Values missing from row 1002 stay null rather than becoming empty strings or empty
            // Guids.
            Assert.Null(rows[1002]["name"]);
            Assert.Null(rows[1002]["primarycontactid"]);
            Assert.Equal("systemuser", rows[1001]["owneridtype"]);
        }
    }
}
