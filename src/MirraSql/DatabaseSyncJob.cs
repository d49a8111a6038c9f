/*
 * Copies one SQL table from a source connection to a destination in up to two steps run by Run.
 * The schema step feeds DbSchemaDataSourceReader instances into a SynchronisationOperation, and
 * the data step does the same with SqlDataSourceReader instances. Neither step runs when the
 * source table is absent, and a failed schema step ends the run before any data moves. The Set
 * methods pick the schema and the steps, so they take effect only when called before Run.
 */
using System;
using Belverel.DataSync;
using Belverel.DataSync.Interfaces;
using Belverel.MirraSql.SqlServer;
using Belverel.MirraSql.SqlServer.DbSchema;

/// <summary>
/// Copies one table between two database servers, schema first and then data.
/// </summary>
public sealed class DatabaseSyncJob
{
    private readonly IDataSourceSecurityService _securityService;
    private readonly IDataSourceLog _log;
    private readonly string _sourceConnectionString;
    private readonly string _destConnectionString;
    private readonly string _tableName;
    /// <summary>
    /// Every reader and the table-count check use whatever value is held here when Run executes.
    /// </summary>
    private string _schemaName = "dbo";
    private bool _runSchemaSync = true;
    private bool _runDataSync = true;

    public DatabaseSyncJob(IDataSourceSecurityService securityService, IDataSourceLog log,
        string sourceConnectionString, string destConnectionString, string schemaName, string tableName)
    {
        _securityService = securityService ?? throw new ArgumentNullException(nameof(securityService));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _sourceConnectionString = sourceConnectionString ?? throw new ArgumentNullException(nameof(sourceConnectionString));
        _destConnectionString = destConnectionString ?? throw new ArgumentNullException(nameof(destConnectionString));
        // A null schema name keeps the current value, "dbo", so the setter never receives null from
        // here.
        SetSchemaName(schemaName ?? GetSchemaName());
        _tableName = tableName ?? throw new ArgumentNullException(nameof(tableName));
    }

    public string GetSchemaName()
    {
        return _schemaName;
    }

    public void SetSchemaName(string value)
    {
        _schemaName = value;
    }

    public string GetTableName()
    {
        return _tableName;
    }

    public bool ShouldRunSchemaSync()
    {
        return _runSchemaSync;
    }

    public void SetRunSchemaSync(bool value)
    {
        _runSchemaSync = value;
    }

    public bool ShouldRunDataSync()
    {
        return _runDataSync;
    }

    public void SetRunDataSync(bool value)
    {
        _runDataSync = value;
    }

    public SynchronisationOperationResult Run()
    {
        var schemaResult = new SynchronisationOperationResult { CompletedSuccessfully = false };
        // When the count is zero, neither step runs and the initial schemaResult, with
        // CompletedSuccessfully false, is returned.
        if (HasSourceTable(_securityService, _log, _sourceConnectionString, GetSchemaName(), GetTableName()))
        {
            if (ShouldRunSchemaSync())
            {
                schemaResult = SyncSource(_securityService, _log, _sourceConnectionString, _destConnectionString, GetSchemaName(), GetTableName());
                if (!schemaResult.CompletedSuccessfully)
                {
                    return schemaResult;
                }
            }

            // The data step builds its map from the destination's current columns, so running it
            // after the schema step lets the map reflect whatever that step changed on the
            // destination.
            if (ShouldRunDataSync())
            {
                return SyncData(_securityService, _log, _sourceConnectionString, _destConnectionString, GetSchemaName(), GetTableName());
            }
        }

        // With the data step turned off, a schema-only run returns the schema step's result; with
        // both steps off it reports CompletedSuccessfully as false.
        return schemaResult;
    }

    private static bool HasSourceTable(IDataSourceSecurityService securityService, IDataSourceLog log,
        string sourceConnectionString, string schemaName, string tableName)
    {
        // Any positive count lets the run go ahead, not only a count of exactly one.
        return SqlDataSourceReader.GetTableCount(sourceConnectionString, schemaName, tableName) > 0;
    }

    private static SynchronisationOperationResult SyncData(IDataSourceSecurityService securityService, IDataSourceLog log,
        string sourceConnectionString, string destConnectionString, string schemaName, string tableName)
    {
        var source = new SqlDataSourceReader(securityService, sourceConnectionString, schemaName, tableName);
        // Only the destination reader has EnableDelete set; the source reader keeps its default.
        var dest = new SqlDataSourceReader(securityService, destConnectionString, schemaName, tableName) { EnableDelete = true };

        // The column map comes from ToAutoMap, called on the destination's default schema with the
        // source's default schema as argument. It therefore follows both tables' columns at run
        // time instead of a fixed list.
        var project = new SynchronisationProject()
        {
            SourceData = source,
            DestData = dest,
            Map = dest.GetDefaultDataSchema().ToAutoMap(source.GetDefaultDataSchema())
        };

        return new SynchronisationOperation { Log = log }.Execute(project);
    }

    private static SynchronisationOperationResult SyncSource(IDataSourceSecurityService securityService, IDataSourceLog log,
        string sourceConnectionString, string destConnectionString, string schemaName, string tableName)
    {
        // Both readers describe the same schema and table name, one on each connection.
        var source = new DbSchemaDataSourceReader(securityService, sourceConnectionString, schemaName, tableName);
        var dest = new DbSchemaDataSourceReader(securityService, destConnectionString, schemaName, tableName) { OutputSqlTrace = false, DoNotExecute = false, EnableDelete = true };

        // Create a new Sync Project
        var project = new SynchronisationProject()
        {
            SourceData = source,
            DestData = dest,
            Map = source.GetDefaultDataSchema()
        };

        // Create Operation and Execute
        var operation = new SynchronisationOperation { Log = log };
        // Unlike the data step, the map here is the source reader's default schema as it stands,
        // with no ToAutoMap pairing.
        return operation.Execute(project);
    }
}
