/*
 * Serves as the shared base for data source readers: a subclass supplies a default schema and
 * fills a prepared store, while this class builds that store from the schema map, disposes it on
 * failure and routes logging to an optional log. Callers either call Initialize with a map and
 * side, or let the parameterless GetDataTable fall back to the subclass's default schema. Adds and
 * updates start enabled, while deletes and incremental loading start disabled.
 */
using System;
using Belverel.DataSync.Interfaces;

namespace Belverel.DataSync
{
    public abstract class DataReaderProviderBase : IDataSourceReader
    {
        protected IDataSourceSecurityService SecurityService;

        public bool EnableAdd { get; set; } = true;

        public bool EnableUpdate { get; set; } = true;

        public bool EnableDelete { get; set; } = false;

        public bool HasIncrementalSupport { get; protected set; } = false;

        public DataSchemaSide Side { get; set; }

        public DataSchema SchemaMap { get; set; }

        public IDataSourceLog Log { get; set; }

        public abstract DataTableStore GetDataTable(DataTableStore dt);

        public abstract DataSchema GetDefaultDataSchema();

        /// <summary>
        /// Lazily fills SchemaMap from GetDefaultDataSchema, then builds an empty store whose
        /// columns use each item's ColumnNameA and hands it to the subclass overload. If that
        /// overload throws, the store is disposed before the exception is rethrown, so a partly
        /// filled store is not left behind.
        /// </summary>
        public virtual DataTableStore GetDataTable()
        {
            if (SchemaMap == null)
            {
                SchemaMap = GetDefaultDataSchema();
            }

            var store = SchemaMap.GetDataTable();

            try
            {
                return GetDataTable(store);
            }
            catch
            {
                store?.Dispose();

                throw;
            }
        }

        /// <summary>
        /// Always throws, and a composite key set only changes the message, so a subclass has to
        /// override this to load incrementally.
        /// </summary>
        public virtual DataTableStore GetDataTable(DataTableStore dt, DataTableKeySet keyset)
        {
            if (keyset.IsCompositeKeySet)
            {
                throw new NotImplementedException("The provider doesn't currently support composite keys for incremental loading.");
            }

            throw new NotImplementedException("The provider doesn't support Incremental or Set Based loading.");
        }

        public virtual void Initialize(IDataSourceSecurityService securityService)
        {
            // A null argument keeps whatever service was already set.
            SecurityService = securityService ?? SecurityService;
        }

        public virtual void Initialize(DataSchema map, DataSchemaSide side)
        {
            SchemaMap = map;
            Side = side;
        }

        protected DataSchemaMapping GetSchemaMapping()
        {
            return new DataSchemaMapping(SchemaMap, Side);
        }

        public virtual IDataSourceWriter GetWriter()
        {
            return null;
        }

        protected void LogEvent(LogSeverity severity, string source, string message, string stacktrace, string context)
        {
            Log?.LogEvent(severity, source, message, stacktrace, context);
        }

        protected void LogEvent(LogSeverity severity, string source, string message, string stacktrace)
        {
            Log?.LogEvent(severity, source, message, stacktrace, null);
        }

        protected void LogEvent(LogSeverity severity, string source, string message)
        {
            Log?.LogEvent(severity, source, message, null, null);
        }

        protected void LogEvent(LogSeverity severity, string message)
        {
            // Uses the runtime type name of the concrete provider as the event source.
            Log?.LogEvent(severity, GetType().Name, message, null, null);
        }

        protected void LogError(Exception e, string context)
        {
            Log?.LogEvent(LogSeverity.Error, e.Source, e.Message, e.StackTrace, context);
        }

        protected void LogError(Exception e)
        {
            Log?.LogEvent(LogSeverity.Error, e.Source, e.Message, e.StackTrace, null);
        }
    }
}
