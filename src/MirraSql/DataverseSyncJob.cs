/*
 * Copies one Dataverse table into a SQL Server table, and when versioned, does so only when the
 * source reports a newer version than the one stored in a SyncVersion table in the same SQL
 * schema. Run checks versions through HasNewVersion, then runs the schema step and the data step
 * in that order, stopping after a failed schema step. The data step makes sure a tracking row
 * exists before the copy. It writes counts and the new version to that row only after a successful
 * copy, so the next versioned run starts from that version.
 */
using System;
using System.Text;
using Belverel.DataSync;
using Belverel.DataSync.Interfaces;
using Belverel.MirraSql.Dataverse;
using Belverel.MirraSql.Dataverse.DbSchema;
using Belverel.MirraSql.SqlServer;
using Belverel.MirraSql.SqlServer.DbSchema;

public sealed class DataverseSyncJob
{
	private readonly IDataSourceSecurityService _securityService;
	private readonly IDataSourceLog _log;
	private readonly IDataSynchronizationStatus _syncStatus;
	private readonly string _dataverseUrl;
	private readonly string _sqlConnectionString;
	private readonly string _tableName;
	private bool _versioned;
	private string _schemaName = "dbo";
	private bool _runSchemaSync = true;
	private bool _runDataSync = true;
	/// <summary>
	/// The data step's Dataverse reader receives this as its PageSize, so SetPageSize has to be
	/// called before Run.
	/// </summary>
	private int _pageSize = 5000;

	public DataverseSyncJob(IDataSourceSecurityService securityService, IDataSourceLog log,
		IDataSynchronizationStatus syncStatus,
		string dataverseUrl, string sqlConnectionString, string schemaName, string tableName, bool versioned)
	{
		_securityService = securityService ?? throw new ArgumentNullException(nameof(securityService));
		_log = log ?? throw new ArgumentNullException(nameof(log));
		_syncStatus = syncStatus ?? throw new ArgumentNullException(nameof(syncStatus));
		_dataverseUrl = dataverseUrl ?? throw new ArgumentNullException(nameof(dataverseUrl));
		_sqlConnectionString = sqlConnectionString ?? throw new ArgumentNullException(nameof(sqlConnectionString));
		// A null schema name keeps the current value, "dbo".
		SetSchemaName(schemaName ?? GetSchemaName());
		_tableName = tableName ?? throw new ArgumentNullException(nameof(tableName));
		SetVersioned(versioned);
	}

	public string GetSchemaName() => _schemaName;

	public void SetSchemaName(string value) => _schemaName = value;

	public string GetTableName() => _tableName;

	public bool ShouldRunSchemaSync() => _runSchemaSync;

	public void SetRunSchemaSync(bool value) => _runSchemaSync = value;

	public bool ShouldRunDataSync() => _runDataSync;

	public void SetRunDataSync(bool value) => _runDataSync = value;

	public int GetPageSize() => _pageSize;

	public void SetPageSize(int value) => _pageSize = value;

	public bool IsVersioned() => _versioned;

	public void SetVersioned(bool value) => _versioned = value;

	public SynchronisationOperationResult Run()
	{
		// An unchanged versioned source skips both schema and data steps and returns a successful
		// result with nothing counted.
		var schemaResult = new SynchronisationOperationResult { CompletedSuccessfully = false };
		// A false result with versioning off means the source reported a version of zero or less;
		// that case falls through and returns CompletedSuccessfully false.
		if (HasNewVersion(_dataverseUrl, _sqlConnectionString, GetSchemaName(), GetTableName()))
		{
			if (ShouldRunSchemaSync())
			{
				schemaResult = SyncSchema(_securityService, _log, _syncStatus, _dataverseUrl, _sqlConnectionString);
				if (!schemaResult.CompletedSuccessfully)
				{
					return schemaResult;
				}
			}

			if (ShouldRunDataSync())
			{
				return SyncData(_securityService, _log, _syncStatus, _dataverseUrl, _sqlConnectionString);
			}
		}
		else if (IsVersioned())
		{
			_log.LogEvent(LogSeverity.Info, GetTableName(), "No new changes since the last synchronisation.");
			schemaResult.CompletedSuccessfully = true;
		}

		// A schema-only run returns the schema step's result.
		return schemaResult;
	}

	private bool HasNewVersion(string dataverseUrl, string sqlConnectionString, string schemaName, string tableName)
	{
		long sourceVersion = DataverseDataSourceReader.GetLastVersionNumber(dataverseUrl, tableName);
		long storedVersion = GetStoredVersion(sqlConnectionString);
		// Example: versioned, source 150 and stored 120 gives true, but source 120 and stored 120
		// gives false. With versioning off, any positive source version gives true whatever is
		// stored. A source version of zero or less always gives false. The stored version is read
		// even when versioning is off.
		if (sourceVersion > 0L)
		{
			if (!IsVersioned())
			{
				return true;
			}

			if (sourceVersion > storedVersion)
			{
				return true;
			}
		}

		return false;
	}

	private SynchronisationOperationResult SyncData(IDataSourceSecurityService securityService, IDataSourceLog log,
		IDataSynchronizationStatus syncStatus, string dataverseUrl, string sqlConnectionString)
	{
		var source = new DataverseDataSourceReader(securityService, dataverseUrl, GetTableName())
		{
			PageSize = GetPageSize(),
			VersionNumber = IsVersioned() ? GetStoredVersion(sqlConnectionString) : 0L
		};

		var dest = new SqlDataSourceReader(securityService, sqlConnectionString, GetSchemaName(), GetTableName())
		{
			EnableDelete = false
		};

		// Incremental is chosen only when versioned and the stored version is above zero. A first
		// versioned run, whose tracking row holds 0, therefore does a Default sync, while a stored
		// 120 gives Incremental.
		var project = new SynchronisationProject
		{
			ProjectName = GetTableName(),
			SourceData = source,
			DestData = dest,
			Map = dest.GetDefaultDataSchema().ToAutoMap(source.GetDefaultDataSchema()),
			SyncOption = IsVersioned() && source.VersionNumber > 0L ? SynchronisationOption.Incremental : SynchronisationOption.Default
		};

		var operation = new SynchronisationOperation();
		operation.Log = log;
		operation.SyncStatus = syncStatus;
		// The tracking row must exist before the copy, because UpdateTrackingRow issues only an
		// UPDATE, which changes nothing when no row matches.
		EnsureTrackingRow(sqlConnectionString);
		var result = operation.Execute(project);
		// A failed copy leaves the stored version as it was, so the next versioned run starts
		// again from the same version.
		if (result.CompletedSuccessfully)
		{
			UpdateTrackingRow(sqlConnectionString, result, source);
		}

		return result;
	}

	private long GetStoredVersion(string sqlConnectionString)
	{
		// A null scalar result reads as version 0, the same value EnsureTrackingRow inserts.
		return Convert.ToInt64(SqlDataSourceReader.ExecuteScalar(sqlConnectionString,
			"SELECT [Version] FROM " + QuoteName(GetSchemaName()) + ".[SyncVersion] WHERE [SchemaName] = @p0 AND [TableName] = @p1",
			new object[] { GetSchemaName(), GetTableName() }) ?? 0);
	}

	private void UpdateTrackingRow(string sqlConnectionString, SynchronisationOperationResult result, DataverseDataSourceReader source)
	{
		// The version written is source.MaxOfVersionNumber, read after Execute has finished with
		// that reader.
		SqlDataSourceReader.ExecuteNonQuery(sqlConnectionString,
			"UPDATE " + QuoteName(GetSchemaName()) + ".[SyncVersion] SET [RowCount] = @p0, [Added] = @p1, [Updated] = @p2, [Deleted] = @p3, [Version] = @p4 WHERE [SchemaName] = @p5 AND [TableName] = @p6",
			new object[] { result.SourceRowCount, result.AddCount, result.UpdateCount, result.DeleteCount, source.MaxOfVersionNumber, GetSchemaName(), GetTableName() });
	}

	private void EnsureTrackingRow(string sqlConnectionString)
	{
		var sql = new StringBuilder();
		// Schema and table values are passed as @p0 and @p1, while the schema inside the table
		// reference goes through QuoteName, since an identifier cannot be a parameter.
		sql.AppendLine("IF NOT EXISTS (SELECT 1 FROM " + QuoteName(GetSchemaName()) + ".[SyncVersion] WHERE [SchemaName] = @p0 AND [TableName] = @p1)");
		sql.AppendLine("INSERT INTO " + QuoteName(GetSchemaName()) + ".[SyncVersion] ([SchemaName], [TableName], [Version])");
		sql.AppendLine("VALUES (@p0, @p1, 0)");
		SqlDataSourceReader.ExecuteNonQuery(sqlConnectionString, sql.ToString(), new object[] { GetSchemaName(), GetTableName() });
	}

	private static string QuoteName(string name)
	{
		// Wraps the name in brackets and doubles any closing bracket: my]schema becomes
		// [my]]schema], and null becomes [].
		return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
	}

	private SynchronisationOperationResult SyncSchema(IDataSourceSecurityService securityService, IDataSourceLog log,
		IDataSynchronizationStatus syncStatus, string dataverseUrl, string sqlConnectionString)
	{
		// SchemaName is set to the same schema the destination reader uses, so both sides describe
		// one schema and table.
		var source = new DataverseDbSchemaDataSourceReader(
			securityService,
			dataverseUrl,
			GetTableName()) { SchemaName = GetSchemaName() };

		var dest = new DbSchemaDataSourceReader(
			securityService,
			sqlConnectionString,
			GetSchemaName(),
			GetTableName())
		{
			OutputSqlTrace = false,
			DoNotExecute = false,
			EnableDelete = true
		};

		var project = new SynchronisationProject
		{
			ProjectName = GetTableName() + " - Source Tracked Tables",
			SourceData = source,
			DestData = dest,
			Map = source.GetDefaultDataSchema()
		};

		var operation = new SynchronisationOperation { Log = log };
		return operation.Execute(project);
	}
}
