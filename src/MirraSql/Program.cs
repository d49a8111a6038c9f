/*
 * Runs a command-line tool that copies tables between two SQL connections saved by name as JSON
 * files under the user's profile. Main fills one ProgramContext with the security service, command
 * tree, console log and config folder, binds each subcommand to a handler, prints a banner ahead
 * of help text, and lets the parser invoke the chosen handler, whose integer becomes the exit
 * code. The run handler checks the release window, loads the named source/dest pair, verifies the
 * destination, then syncs each table in turn, writing to one shared log file. The set, verify and
 * list handlers share the same JSON store.
 */
using Belverel.DataSync;
using Belverel.DataSync.Interfaces;
using Belverel.MirraSql.SqlServer.DbSchema;
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

internal static partial class Program
{
    /// <summary>
    /// Read by both PrintVersionAndCopyright and CheckExpiry; when false the shown expiry becomes
    /// DateTime.MaxValue and the banner leaves out its end-of-preview line.
    /// </summary>
    static bool enforceExpiry = true;

    // ================================================================
    // Assembly / product info
    // ================================================================

    static string GetThisAssemblyPath() => Assembly.GetExecutingAssembly().Location;

    // ================================================================
    // Main
    // ================================================================

    /// <summary>
    /// CLI Entry Point
    /// </summary>
    static int Main(string[] args)
    {
        // --- Infrastructure (built outside the command tree) ---
        var context = new ProgramContext();
        // These fields must be set before the parser runs, because each handler reads them from
        // the context when it is invoked, not when it is bound.
        context.SecurityService = new NoOpSecurityService();
        context.Commands = new SyncCli();
        // The console log reports errors raised before any table is processed; per-table output
        // goes to the file log instead.
        context.Logger = new ConsoleDataSourceLog();
        // Every handler gets this same folder, for example .MirraSql/dataconnections under the
        // user's profile directory.
        context.ConfigFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".MirraSql", "dataconnections");

        // --- Wire actions ---
        context.Commands.GetRunCommand().SetAction(context.OnRun);
        context.Commands.GetSetCommand().SetAction(context.OnSet);
        context.Commands.GetVerifyCommand().SetAction(context.OnVerify);
        context.Commands.GetListCommand().SetAction(context.OnList);
        // Preview and status-detail handlers live on the single ActionCache instance; ??= builds
        // each delegate once and keeps it in a static field for reuse.
        context.Commands.GetPreviewCommand().SetAction(
            ActionCache.PreviewAction ??= ActionCache.Instance.OnPreview);
        context.Commands.GetStatusDetailCommand().SetAction(
            ActionCache.StatusDetailAction ??= ActionCache.Instance.OnStatusDetail);

        // Parsing runs before any action so the error count can decide whether to print the
        // banner; a run with no table name fails here, because the tables argument needs at least
        // one value.
        var pr = context.Commands.GetRootCommand().Parse(args);
        if (pr.Errors.Count == 0)
        {
            // The banner prints only for a clean parse that also holds a help flag, so it appears
            // just above the help text; -h, --help or -? anywhere in args qualifies.
            if (args.Any(ActionCache.IsHelpArgumentPredicate ??= ActionCache.Instance.IsHelpArgument))
            {
                PrintVersionAndCopyright();
            }
        }
        // Invoke runs the bound handler and returns its integer, or the parser's own code when
        // parsing failed; that value is the process exit code.
        return pr.Invoke();
    }

    /// <summary>
    /// CLI Synchronisation action. Returns exit code.
    /// </summary>
    static int DoSynchronisation(
        ParseResult pr,
        IDataSourceSecurityService securityService,
        SyncCli cmds,
        ConsoleDataSourceLog log,
        string configDir)
    {
        // Runs first, before the log file is opened, because CheckExpiry may end the process
        // through Environment.Exit, which would skip the finally blocks below.
        CheckExpiry();

        SynchronisationOperationResult results;
        bool syncError = false;

        // The null-forgiving reads rely on the parser: profile and log file have defaults, and
        // tables must hold one or more entries.
        string name = pr.GetValue(cmds.GetNameOption())!;
        string[] tableNames = pr.GetValue(cmds.GetTablesArgument())!;
        string profile = pr.GetValue(cmds.GetProfileOption())!;
        FileInfo logFile = pr.GetValue(cmds.GetLogFileOption())!;
        bool verbose = pr.GetValue(cmds.GetVerboseOption());

        // FileMode.Create truncates any earlier log, so each run starts a fresh file;
        // FileShare.Read lets other programs read it while the run writes.
        var fileStream = new FileStream(logFile.FullName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
        try
        {
            // One writer is shared by the verification log and every per-table log, so all their
            // lines land in the same file in call order.
            var writer = new StreamWriter(fileStream);
            try
            {
                var connections = ReadConnectionsFromDisk(configDir, name);
                // TryGetValue guards each key so a file lacking one of them falls through to the
                // empty-string check below.
                string source = connections.TryGetValue("source", out var su) ? su : string.Empty;
                string dest = connections.TryGetValue("dest", out var du) ? du : string.Empty;

                // Either connection missing or empty stops the run with -1 before any database
                // work starts.
                if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(dest))
                {
                    log.LogEvent(LogSeverity.Error, null,
                        "Couldn't get connections, try using `mirrasql set`...", null, null);
                    return -1;
                }

                // Before we run the main job check the connections can be verified
                var verify = VerifyConnections(securityService, new FileDataSourceLog(writer, StringResolver.ca(-557728311)), dest, profile, StringResolver.ca(-557728311));

                // Only the destination connection string is checked, by running a schema-provider
                // sync against it in the chosen profile; a failed result stops the run before any
                // table is processed.
                if (!verify.CompletedSuccessfully)
                {
                    log.LogEvent(LogSeverity.Error, null,
                        "Verification of SQL Connection Failed, not executing sync...", null, null);
                    return -1;
                }

                Console.WriteLine("Executing sync from '" + name + "', press any key to continue.");
                Console.WriteLine();
                Console.WriteLine("If running batch mode remember to include `-y`.");
                Console.WriteLine("Mirrasql will batch in the default size of 100,000 if not set.");
                Console.WriteLine();
                // With three table names this prints " Processing 3 tables...".
                Console.WriteLine(string.Format(" Processing {0} tables...", tableNames.Length));
                Console.WriteLine();

                // Execute the actual job for each table passed in
                var stopwatch = Stopwatch.StartNew();
                // Counters sit outside the per-table try so the finally block can report totals
                // even after a table throws.
                var counter = 0;
                var totalAddCount = 0;
                var totalUpdateCount = 0;
                var totalDeleteCount = 0;

                try
                {
                    foreach (var table in tableNames)
                    {
                        // Pre-increment makes the count 1-based: the second of three tables named
                        // orders gives "[2/3] orders".
                        var tablePrefix = string.Format("[{0}/{1}] {2}", ++counter, tableNames.Length, table);

                        // Create a per-table log that prefixes messages with the table name
                        var perTableLog = new FileDataSourceLog(writer, table);
                        var status = new ConsoleSyncStatus(perTableLog, table, tablePrefix);

                        // Display to the user the table synching from the log
                        Console.Write(tablePrefix);
                        // Per-table time comes from this UTC stamp, separate from the stopwatch
                        // that times the whole run.
                        var startTime = DateTime.UtcNow;

                        try
                        {
                            // ------------------------------------------------------
                            // Execute the synch for the table
                            // ------------------------------------------------------
                            var operation = new DataverseSyncJob(
                                securityService, perTableLog, status,
                                source, dest, profile, table, verbose);
                            // The --yes value is negated, so without -y the job runs the schema
                            // step before the data step, and with -y it syncs data only.
                            operation.SetRunSchemaSync(!pr.GetValue(cmds.GetConfirmOption()));
                            operation.SetRunDataSync(true);
                            // Page size comes from --batch, which defaults to 100000 when the flag
                            // is absent.
                            operation.SetPageSize(pr.GetValue(cmds.GetPageSizeOption()));

                            results = operation.Run();

                            // Counts are added whatever the outcome, so totals include work from
                            // tables that did not complete.
                            totalAddCount    += results.AddCount;
                            totalUpdateCount += results.UpdateCount;
                            totalDeleteCount += results.DeleteCount;

                            // Placeholder {5} carries OK or FAILED; time is rounded to two places,
                            // so 12.3456 seconds shows as 12.35.
                            Console.WriteLine(string.Format(
                                " [{5}] Added:{1}, Updated:{2}, Deleted:{3}, Time Taken:{4} Seconds",
                                tablePrefix, results.AddCount, results.UpdateCount, results.DeleteCount,
                                Math.Round(DateTime.UtcNow.Subtract(startTime).TotalSeconds, 2),
                                results.CompletedSuccessfully ? "OK" : "FAILED"));

                            // Only completed tables write the summary line, with source and target
                            // row counts, to the log file.
                            if (results.CompletedSuccessfully)
                            {
                                perTableLog.LogEvent(LogSeverity.Information, null,
                                    string.Format("Synchronisation Results, Source:{0} Dest:{1} Added:{2} Updated:{3} Deleted:{4}",
                                        results.SourceRowCount, results.TargetRowCount, results.AddCount, results.UpdateCount, results.DeleteCount),
                                    null, null);
                            }
                            else
                            {
                                // A table that did not complete fails the run like one that threw.
                                syncError = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception ends only this table: it is logged to the file with its
                            // stack trace, echoed in red to standard error as the wrapper's XML,
                            // and the loop carries on with the next table.
                            var wrapper = new ExceptionWrapper<Exception>(ex);
                            perTableLog.LogEvent(LogSeverity.Error, ex.Source, ex.Message, ex.StackTrace, wrapper.ExceptionXml);
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.Error.WriteLine(wrapper.ExceptionXml);
                            Console.ResetColor();
                            syncError = true;
                        }
                    }
                }
                finally
                {
                    stopwatch.Stop();
                    Console.WriteLine();

                    // DONE! appears only when every table completed without error; the totals and
                    // elapsed-time lines print in both cases.
                    if (!syncError)
                    {
                        Console.WriteLine(@" DONE!");
                    }
                    Console.WriteLine(string.Format(" [OK] Totals, Added: {1} Updated: {2} Deleted: {3}",
                        counter, totalAddCount, totalUpdateCount, totalDeleteCount));

                    Console.WriteLine(string.Format(" [OK] Total Time Taken: {0} Seconds",
                        Math.Round(stopwatch.Elapsed.TotalSeconds, 2)));
                }

                // Any failed or throwing table makes the exit code -1; all tables succeeding gives
                // 0.
                return syncError ? -1 : 0;
            }
            finally
            {
                // The writer is disposed before the stream so its buffered lines are flushed into
                // the file before the file closes.
                writer.Dispose();
            }
        }
        finally
        {
            // This outer finally still closes the file if the StreamWriter constructor or a later
            // step throws.
            fileStream.Dispose();
        }
    }

    // ================================================================
    // Set sub-action
    // ================================================================

    /// <summary>
    /// Handle set sub-command
    /// </summary>
    static int SetCommand(ParseResult pr, SyncCli cmds, string configDir)
    {
        var cxn = pr.GetValue(cmds.GetConnectionNameOption())!;
        var source = pr.GetValue(cmds.GetSourceOption());
        var dest = pr.GetValue(cmds.GetTargetOption());

        // Values merge into the existing file: a blank or missing --source or --dest leaves that
        // stored entry as it was, so giving only -d updates only the destination. With no file yet
        // the dictionary starts empty.
        var connections = ReadConnectionsFromDisk(configDir, cxn);
        if(!string.IsNullOrWhiteSpace(source))
            connections["source"] = source;
        if (!string.IsNullOrWhiteSpace(dest))
            connections["dest"] = dest;
        
        // The whole dictionary is written back, so any other keys already in the file are kept.
        WriteConnectionsToDisk(configDir, cxn, connections);
        
        return 0;
    }

    // ================================================================
    // Verify sub-action
    // ================================================================

    /// <summary>
    /// Handle verify sub-command
    /// </summary>
    static int VerifyCommand(ParseResult pr, IDataSourceSecurityService securityService, SyncCli cmds, string configDir)
    {
        var cxn = pr.GetValue(cmds.GetConnectionOption())!;
        var connections = ReadConnectionsFromDisk(configDir, cxn);
        // A missing key becomes an empty string here rather than stopping the command.
        string source = connections.TryGetValue("source", out var su) ? su : string.Empty;
        string dest = connections.TryGetValue("dest", out var du) ? du : string.Empty;

        var sourceCxn = new DataSyncSqlConnectionString(securityService, source);
        var destCxn = new DataSyncSqlConnectionString(securityService, dest);
        
        // The printed text is whatever DataSyncSqlConnectionString renders from the stored value
        // and the security service.
        Console.WriteLine("Source Connection: " + sourceCxn);
        Console.WriteLine("Destination Connection: " + destCxn);

        return 0;
    }

    // ================================================================
    // List sub-action
    // ================================================================

    /// <summary>
    /// Handle list sub-command
    /// </summary>
    static int ListCommand(string configDir)
    {
        // Unlike the read and write helpers, listing never creates the folder; with no folder it
        // prints nothing and still returns 0.
        if (!Directory.Exists(configDir))
        {
            return 0;
        }

        foreach (string file in Directory.GetFiles(configDir, StringResolver.ca(-557732937)))
        {
            // Each matching file is shown without its extension, which is the name that set, run
            // and verify take.
            Console.WriteLine(Path.GetFileNameWithoutExtension(file));
        }

        return 0;
    }

    // ================================================================
    // Private helpers — banners, config I/O, verification
    // ================================================================

    static void PrintVersionAndCopyright()
    {
        var asm = Assembly.GetExecutingAssembly();
        string version = asm.GetName().Version?.ToString(3) ?? StringResolver.ca(-557732956);
        // Falls back to a fixed company name when the assembly carries no company attribute.
        string company = asm.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "Belverel Limited";
        // Expiry is RELEASE_DAY plus 90 days, printed only when enforceExpiry is true.
        DateTime expiryDate = enforceExpiry
            ? ProductInfo.RELEASE_DAY.AddDays(90)
            : DateTime.MaxValue;

        Console.ForegroundColor = ConsoleColor.Blue;
        Console.WriteLine();
        Console.WriteLine(@"        __       _                             ___   _");
        Console.WriteLine(@"   _\/ /  _ __ | |__    _ __ ___  _ __  _ __  / __\ / _| ");
        Console.WriteLine(@"  /  \/\ | '_ \| '_ \  | '_ ` _ \| '__|| '__|/ _\  | |_  ");
        Console.WriteLine(@" / /\ / | | | | |_) |_| | | | | | |   | |  / /    |  _| ");
        Console.WriteLine(@" \/  \/  |_| |_| .__/(_)|_| |_| |_|   |_|  \/     |_|     Sql Sync Commandline!");
        Console.WriteLine();
        Console.WriteLine($@"Version: {version}");
        Console.WriteLine($@"Copyright (c) {DateTime.Now.Year} {company}. All rights reserved.");
        if (enforceExpiry) Console.WriteLine($@"End of preview {expiryDate}");
        Console.WriteLine();
        Console.ResetColor();
    }

    /// <summary>
    /// Check if an expiration date of 90 days after release date is hit
    /// </summary>
    static void CheckExpiry()
    {
        var asm = Assembly.GetExecutingAssembly();
        string version = asm.GetName().Version?.ToString(3) ?? StringResolver.ca(-557732956);
        string company = asm.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "Belverel Limited";
        DateTime expiryDate = enforceExpiry
            ? ProductInfo.RELEASE_DAY.AddDays(90)
            : DateTime.MaxValue;

        Console.ForegroundColor = ConsoleColor.Blue;
        // The header text depends on enforceExpiry, while the exit test below uses RELEASE_DAY
        // plus 90 days in both cases.
        if (enforceExpiry)
        {
            Console.WriteLine(string.Format("MirraSql Expiration: {0} {1}", version, expiryDate));
        }
        else
        {
            Console.WriteLine(@"There is a preview version of MirraSql v" + version);
        }
        Console.WriteLine($@"Copyright (c) {DateTime.Now.Year} {company}. All rights reserved.");
        Console.WriteLine();
        Console.ResetColor();

        // Once local time passes release day plus 90 days, prints the error in red and ends the
        // process with exit code -1 from inside whichever handler called it.
        if (DateTime.Now > ProductInfo.RELEASE_DAY.AddDays(90))
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(@"Error: This release of MirraSql requires a more recent version of MirraSql. Please upgrade MirraSql.");
            Console.ResetColor();
            Environment.Exit(-1);
        }
    }
    
    static Dictionary<string, string> ReadConnectionsFromDisk(string configDir, string name)
    {
        // Creates the config folder as a side effect, so even a read leaves the folder in place.
        Directory.CreateDirectory(configDir);
        string path = Path.Combine(configDir, name + ".json");
        // A name with no saved file yields an empty dictionary, which callers treat as missing
        // source and dest.
        if (!File.Exists(path))
        {
            return new Dictionary<string, string>();
        }

        using var stream = File.OpenRead(path);
        // Parses a flat JSON object of string keys to string values, the shape
        // WriteConnectionsToDisk produces.
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }

    static void WriteConnectionsToDisk(string configDir, string name, IDictionary<string, string> connections)
    {
        Directory.CreateDirectory(configDir);
        string path = Path.Combine(configDir, name + ".json");
        // File.Create replaces any existing file completely, so the caller must pass every key it
        // wants kept.
        using var stream = File.Create(path);
        // Shared options write indented JSON, so the saved file is readable by hand.
        JsonSerializer.Serialize(stream, connections, JsonOptionsHolder.GetJsonOptions());
    }

    /// <summary>
    /// Runs a synchronisation from the schema provider to the destination
    /// connection and returns the operation's result so the caller can decide
    /// whether to proceed.
    /// </summary>
    static SynchronisationOperationResult VerifyConnections(IDataSourceSecurityService securityService, IDataSourceLog log,
        string connectionString, string profile, string name)
    {
        // The source side describes the default schema scoped to the profile name, and that same
        // schema becomes the project's map.
        var sourceData = new SchemaDataReaderProvider();
        sourceData.SetSchemaName(profile);
        var destData = new DbSchemaDataSourceReader(
            securityService, connectionString, profile, name) { OutputSqlTrace = false, DoNotExecute = false, EnableDelete = true };

        // The project name is the name argument with _Verify appended.
        var schemaMap = new SynchronisationProject
        {
            ProjectName = name + "_Verify",
            SourceData = sourceData,
            DestData = destData,
            Map = sourceData.GetDefaultDataSchema()
        };
        var operation = new SynchronisationOperation { Log = log };

        // The result is returned as is; run looks only at its CompletedSuccessfully flag.
        return operation.Execute(schemaMap);
    }

    private sealed partial class ActionCache
    {
        /// <summary>
        /// Single shared instance whose methods back the delegates Main caches in the static fields
        /// below.
        /// </summary>
        public static readonly ActionCache Instance = new ActionCache();
        /// <summary>
        /// Null until Main first fills them through ??=.
        /// </summary>
        public static Action<ParseResult>? PreviewAction;
        public static Action<ParseResult>? StatusDetailAction;
        public static Func<string, bool>? IsHelpArgumentPredicate;

        /// <summary>
        /// Preview runs the expiry header and check; the action returns no exit value of its own.
        /// </summary>
        internal void OnPreview(ParseResult pr) => CheckExpiry();

        internal void OnStatusDetail(ParseResult pr) => PrintVersionAndCopyright();

        /// <summary>
        /// True for the arguments that ask for help, so the banner heads the help text.
        /// </summary>
        internal bool IsHelpArgument(string arg) => arg is "-h" or "--help" or "-?";
    }

    private sealed partial class ProgramContext
    {
        /// <summary>
        /// Public fields filled by Main before parsing; the null! initialisers only silence
        /// nullability warnings until then.
        /// </summary>
        public NoOpSecurityService SecurityService = null!;
        public SyncCli Commands = null!;
        public ConsoleDataSourceLog Logger = null!;
        public string ConfigFolder = null!;

        /// <summary>
        /// Each handler forwards the shared fields to its static command method and returns that
        /// method's exit code.
        /// </summary>
        internal int OnRun(ParseResult pr) => DoSynchronisation(pr, SecurityService, Commands, Logger, ConfigFolder);

        internal int OnSet(ParseResult pr) => SetCommand(pr, Commands, ConfigFolder);

        internal int OnVerify(ParseResult pr) => VerifyCommand(pr, SecurityService, Commands, ConfigFolder);

        internal int OnList(ParseResult pr) => ListCommand(ConfigFolder);
    }
}

/// <summary>
/// Centralised JsonSerializerOptions so serialisation output stays consistent
/// across all call sites.
/// </summary>
sealed class JsonOptionsHolder
{
    /// <summary>
    /// One options instance is reused for every call; JsonSerializerOptions becomes read-only after
    /// first use, so it must not be changed afterwards.
    /// </summary>
    static readonly JsonSerializerOptions s_options = new() { WriteIndented = true };

    public static JsonSerializerOptions GetJsonOptions() => s_options;
}

sealed class FileDataSourceLog : IDataSourceLog
{
    /// <summary>
    /// Used as the source column when an event supplies none, so lines show the table name, or the
    /// verification name, before the message.
    /// </summary>
    private readonly string tableLogPrefix;
    /// <summary>
    /// Not owned here: DoSynchronisation disposes the shared writer after all tables finish.
    /// </summary>
    private readonly StreamWriter logWriter;
    private readonly int errorCount;

    public FileDataSourceLog(StreamWriter writer, string tablePrefix)
    {
        logWriter = writer ?? throw new ArgumentNullException("writer");
        tableLogPrefix = tablePrefix ?? throw new ArgumentNullException("tablePrefix");
    }

    public int ErrorCount => errorCount;

    public void LogEvent(LogSeverity severity, string source, string message, string stackTrace, string exceptionXml)
    {
        // Each line is local time, severity in brackets, source, then message; exceptionXml is not
        // written to the file.
        logWriter.WriteLine(string.Format("{0} [{1}] {2} {3}", DateTime.Now, severity, source ?? tableLogPrefix, message));
        // The stack trace follows on its own line only for errors that carry one.
        if (severity == LogSeverity.Error && !string.IsNullOrEmpty(stackTrace))
        {
            logWriter.WriteLine(stackTrace);
        }
    }
}

/// <summary>
/// Passes values through unchanged in both directions, so connection strings are stored and used
/// exactly as typed.
/// </summary>
sealed class NoOpSecurityService : IDataSourceSecurityService
{
    public string Key => "<security-key>";

    public string DecyptValue(string encyptedValueHex) => encyptedValueHex;

    public string EncryptValue(string plainValue) => plainValue;
}

sealed class ConsoleDataSourceLog : IDataSourceLog
{
    int errorCount;

    public int ErrorCount => errorCount;

    public void SetErrorCount(int value)
    {
        errorCount = value;
    }

    /// <summary>
    /// Errors raise the count and go in red to standard error with any non-blank stack trace; other
    /// severities go to standard output after a fixed prefix.
    /// </summary>
    public void LogEvent(LogSeverity severity, string source, string message, string stackTrace, string exceptionXml)
    {
        if (severity == LogSeverity.Error)
        {
            SetErrorCount(ErrorCount + 1);
            Console.ForegroundColor = ConsoleColor.Red;
            Console.Error.WriteLine(string.Format("{0} - {1}", severity, message));
            if (!string.IsNullOrWhiteSpace(stackTrace))
            {
                Console.Error.WriteLine(stackTrace);
            }
            Console.ResetColor();
        }
        else
        {
            Console.WriteLine("gui " + message);
        }
    }
}

public sealed partial class StaticDataReaderProvider : DataReaderProviderBase
{
    private readonly string fileName;
    private readonly IEnumerable<string> connections;

    public StaticDataReaderProvider(string fileName, IEnumerable<string> connections)
    {
        this.fileName = fileName;
        // Copied into a new list so later changes to the caller's sequence do not change the rows
        // produced.
        this.connections = new List<string>(connections);
    }

    /// <summary>
    /// Adds one row per stored name to the given table and returns that same instance; with no
    /// names the table comes back unchanged.
    /// </summary>
    public override DataTableStore GetDataTable(DataTableStore table)
    {
        var outputMapping = new DataSchemaMapping(SchemaMap, Side);
        var columns = SchemaMap.GetIncludedColumns();

        foreach (var name in connections)
        {
            var rowBuilder = new RowBuilder();
            rowBuilder.owner = this;
            rowBuilder.rowName = name;
            // Each row gets its own RowBuilder so GetValue sees that row's name; the mapping and
            // included columns are computed once above and shared.
            table.Rows.AddWithIdentifier(outputMapping, columns, rowBuilder.GetValue);
        }
        
        return table;
    }

    public override DataSchema GetDefaultDataSchema()
    {
        // Declares the two string columns whose values RowBuilder.GetValue supplies.
        return new DataSchema
        {
            Map =
            {
                new DataSchemaItem("SqlCxnString", typeof(string), true, false, false, -1),
                new DataSchemaItem("Name", typeof(string), true, false, true, -1)
            }
        };
    }

    private sealed partial class RowBuilder
    {
        public string rowName = null!;
        public StaticDataReaderProvider owner = null!;

        /// <summary>
        /// Matches on item.ColumnName, not the columnName parameter: SqlCxnString gets the
        /// provider's fileName for every row, Name gets this row's name, and any other column gets
        /// null.
        /// </summary>
        internal object GetValue(DataSchemaItem item, string columnName) => item.ColumnName switch
        {
            "SqlCxnString" => owner.fileName,
            "Name" => rowName,
            _ => null!
        };
    }
}

/// <summary>
/// Writes every event to the console tagged with the file name given at construction; errors also
/// raise the count and go to standard error in red, without stack traces.
/// </summary>
sealed class PrefixedErrorLog : IDataSourceLog
{
    readonly string fileName;
    int errorCount;

    public PrefixedErrorLog(string fileName)
    {
        this.fileName = fileName ?? throw new ArgumentNullException("fileName");
    }

    public int ErrorCount => errorCount;

    public void SetErrorCount(int value)
    {
        errorCount = value;
    }

    public void LogEvent(LogSeverity severity, string source, string message, string stackTrace, string exceptionXml)
    {
        if (severity == LogSeverity.Error)
        {
            SetErrorCount(ErrorCount + 1);
            Console.ForegroundColor = ConsoleColor.Red;
            Console.Error.WriteLine(string.Format("{0} - {1} - {2}", severity, fileName, message));
            Console.ResetColor();
        }
        else
        {
            Console.WriteLine(string.Format("{0} - {1} - {2}", severity, fileName, message));
        }
    }
}
