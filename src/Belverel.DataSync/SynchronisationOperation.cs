/*
 * Runs a one-way synchronisation from a project's source reader to its destination reader: both
 * sides are read into data tables, compared through the project's mapping, and the resulting add,
 * update and delete lists are handed to the destination's writer. Execute fills in a log, trace
 * writer and status object when the caller has set none, wiring the defaults to the same log. Only
 * the A-to-B and A-to-B incremental options do work; any other option returns a result with zero
 * counts and CompletedSuccessfully false. OperationResult is replaced on each Execute call and is
 * also the return value.
 */
using System;
using System.Linq;
using Belverel.DataSync.Engine;
using Belverel.DataSync.Interfaces;

namespace Belverel.DataSync
{
    public class SynchronisationOperation
    {
        public IDataSourceLog Log { get; set; }
        public IDataSynchronizationStatus SyncStatus { get; set; }
        public ITraceWriter Trace { get; set; }
        
        public SynchronisationOperationResult OperationResult { get; private set; }

        /// <summary>
        /// Execute a synchronisation project with this operation
        /// </summary>
        public SynchronisationOperationResult Execute(SynchronisationProject project)
        {
            if (project == null) throw new ArgumentException("project is NULL");

            if (Log == null)
            {
                Log = new SynchronisationOperationLog();
            }

            if (Trace == null)
            {
                // Created after Log is defaulted, so a trace writer made here wraps the same
                // non-null log.
                Trace = new SynchronisationTraceWriter(Log);
            }

            if (SyncStatus == null)
            {
                SyncStatus = new SynchronisationOperationStatus { Log = Log };
            }

            OperationResult = new SynchronisationOperationResult();

            if (project.SyncOption == SynchronisationOption.SyncAtoB || project.SyncOption == SynchronisationOption.SyncAtoBIncremental)
            {
                RunProjectSyncAtoB(project);
            }

            return OperationResult;
        }

        /// <summary>
        /// Private method that runs the sync
        /// </summary>
        private void RunProjectSyncAtoB(SynchronisationProject project)
        {
            Log.LogEvent(LogSeverity.Information, project.ProjectName, string.Format("Synchronization STARTED SyncOption={0}, FailOnError={1}, MachineName={2}", project.SyncOption, project.SyncFailOnError, Environment.MachineName), null, null);

            // Resetting ContinueProcessing to true lets a status object cancelled in an earlier
            // run be reused; the checks after each read below stop the run if it turns false while
            // reading.
            SyncStatus.FailOnError = project.SyncFailOnError;
            SyncStatus.ContinueProcessing = true;

            DataCompare oDataCompare;
            var settings = DataCompareSettings.Default;
            settings.IgnoreWhiteSpace = project.IgnoreWhiteSpace;
            settings.IgnoreCase = project.IgnoreCase;
            settings.EmptyStringAndNullAreEqual = project.EmptyStringAndNullAreEqual;
            settings.DuplicateKeyMode = project.DuplicateKeyMode;

            var source = project.SourceData;
            var destination = project.DestData;

            // Sides are assigned before Initialize and before GetTargetDataTable, which tests them
            // when building empty tables.
            source.Side = DataSchemaSide.DataSourceA;
            destination.Side = DataSchemaSide.DataSourceB;

            source.Log = Log;
            destination.Log = Log;

            DataSchema mapping = project.Map;

            /* Derive EmptyStringAndNullAreEqual from the mapping schema */

            settings.EmptyStringAndNullAreEqual = settings.EmptyStringAndNullAreEqual || mapping.EmptyStringAndNullAreEqual;

            // Each side, and later Compare, receives its own result of mapping.Copy() rather than
            // project.Map itself.
            source.Initialize(mapping.Copy(), DataSchemaSide.DataSourceA);
            destination.Initialize(mapping.Copy(), DataSchemaSide.DataSourceB);

            Log.LogEvent(LogSeverity.Information, project.ProjectName, "Reading Data.", null, null);

            using (var sourceDataDataTable = source.GetDataTable())
            {
                if (!SyncStatus.ContinueProcessing)
                {
                    Log.LogEvent(LogSeverity.Error, project.ProjectName, "User Cancelled Operation.", null, null);
                    return;
                }

                using (var targetDataDataTable = GetTargetDataTable(project, mapping, sourceDataDataTable, source, destination))
                {
                    if (!SyncStatus.ContinueProcessing)
                    {
                        Log.LogEvent(LogSeverity.Error, project.ProjectName, "User Cancelled Operation.", null, null);
                        return;
                    }

                    // Duplicate keys only produce warnings here; how they are compared is left to
                    // settings.DuplicateKeyMode.
                    if (sourceDataDataTable.HasDuplicates)
                    {
                        Log.LogEvent(LogSeverity.Warning, project.ProjectName, $"The Source Data has [{sourceDataDataTable.DuplicateKeys.Count}] duplicate key values", null, null);
                    }

                    if (targetDataDataTable.HasDuplicates)
                    {
                        Log.LogEvent(LogSeverity.Warning, project.ProjectName, $"The Target Data has [{targetDataDataTable.DuplicateKeys.Count}] duplicate key values", null, null);
                    }

                    oDataCompare = new DataCompare(source, destination);

                    try
                    {
                        OperationResult.SourceRowCount = sourceDataDataTable.Rows.Count();
                        OperationResult.TargetRowCount = targetDataDataTable.Rows.Count();

                        oDataCompare.Compare(sourceDataDataTable, targetDataDataTable, mapping.Copy(), settings);

                        // Compare's Added list is used as the deletions and its Missing list as
                        // the additions; an operation the destination does not enable is replaced
                        // by an empty list, so its count below is zero.
                        var changedItems = GetChangedItems(oDataCompare.Changed, oDataCompare.DestObject.EnableUpdate);
                        var deletedItems = GetChangedItems(oDataCompare.Added, oDataCompare.DestObject.EnableDelete);
                        var addedItems = GetChangedItems(oDataCompare.Missing, oDataCompare.DestObject.EnableAdd);

                        OperationResult.AddCount = GetResultCount(addedItems, oDataCompare.DestObject.EnableAdd);
                        OperationResult.UpdateCount = GetResultCount(changedItems, oDataCompare.DestObject.EnableUpdate);
                        OperationResult.DeleteCount = GetResultCount(deletedItems, oDataCompare.DestObject.EnableDelete);

                        // TotalCount sums the three counts, so the writer is created only when at
                        // least one enabled operation has rows; zero adds, updates and deletes
                        // skip the write entirely.
                        if (OperationResult.TotalCount > 0)
                        {
                            Log.LogEvent(LogSeverity.Information, project.ProjectName, $"Executing Write with Changed[{GetResultCount(changedItems, oDataCompare.DestObject.EnableUpdate)}], Deleted[{GetResultCount(deletedItems, oDataCompare.DestObject.EnableDelete)}], Added[{GetResultCount(addedItems, oDataCompare.DestObject.EnableAdd)}] Operations", null, null);

                            var dataSourceWriter = oDataCompare.DestObject.GetWriter();
                            dataSourceWriter.DataCompare = oDataCompare;
                            // Disabled operations reach the writer as null, not as the empty lists
                            // built above.
                            dataSourceWriter.Execute(oDataCompare.DestObject.EnableAdd ? addedItems : null, oDataCompare.DestObject.EnableUpdate ? changedItems : null, oDataCompare.DestObject.EnableDelete ? deletedItems : null, oDataCompare.DestObject, SyncStatus);
                        }
                        else
                        {
                            Log.LogEvent(LogSeverity.Information, project.ProjectName, $"No Change detected...skipping Write Operation.", null, null);
                        }

                        // Reached only when comparison and any write finish without throwing; an
                        // exception leaves the flag false and propagates out of Execute after the
                        // finally block disposes the comparer.
                        OperationResult.CompletedSuccessfully = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    finally
                    {
                        oDataCompare.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Both helpers gate a compare list by a destination enable flag: when the flag is false
        /// the count becomes 0 and the list becomes a new empty list.
        /// </summary>
        private static int GetResultCount(System.Collections.Generic.List<DataCompareItem> list, bool ifTrue)
        {
            return ifTrue ? list.Count : 0;
        }

        private static System.Collections.Generic.List<DataCompareItem> GetChangedItems(System.Collections.Generic.List<DataCompareItem> list, bool ifTrue)
        {
            return ifTrue ? list : new System.Collections.Generic.List<DataCompareItem>();
        }

        /// <summary>
        /// Wraps the destination's incremental read; the table passed in is the empty
        /// mapping-shaped table built at the call site, so it is disposed here when the reader
        /// throws, before the exception is rethrown.
        /// </summary>
        private DataTableStore GetIncrementalDataTable(IDataSourceReader reader, DataTableStore sourceData, DataTableKeySet sourceKeys)
        {
            try
            {
                return reader.GetDataTable(sourceData, sourceKeys);
            }
            catch
            {
                sourceData?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Chooses how much destination data to read; the returned table is disposed by the
        /// caller's using block.
        /// </summary>
        private DataTableStore GetTargetDataTable(SynchronisationProject project, DataSchema mapping, DataTableStore sourceData, IDataSourceReader source, IDataSourceReader destination)
        {
            // A full sync with no source rows and deletes disabled has nothing to add, update or
            // delete, so the target is not read and an empty table shaped by the mapping is
            // returned instead.
            if (project.SyncOption == SynchronisationOption.SyncAtoB && sourceData.Rows.Count == 0 && !destination.EnableDelete)
            {
                Log.LogEvent(LogSeverity.Information, project.ProjectName, "Save Cost by not reading destination data as we will not Delete and Source Data Table is Empty", null, null);
                return mapping.GetDataTable(source.Side == DataSchemaSide.DataSourceA);
            }

            // Incremental reads hand the destination reader the keys present in the source rows
            // along with an empty mapping-shaped table.
            if (project.SyncOption == SynchronisationOption.SyncAtoBIncremental && destination.HasIncrementalSupport)
            {
                Log.LogEvent(LogSeverity.Information, project.ProjectName, "Changes can be detected so reading incremental data...", null, null);
                return GetIncrementalDataTable(destination, mapping.GetDataTable(source.Side == DataSchemaSide.DataSourceA), sourceData.AsKeySet(mapping));
            }

            Log.LogEvent(LogSeverity.Information, project.ProjectName, "Complete Change Scenario so reading all destination data...", null, null);
            // Side was set to DataSourceB in RunProjectSyncAtoB, so this argument is true, as in
            // the two branches above.
            return destination.GetDataTable(mapping.GetDataTable(destination.Side == DataSchemaSide.DataSourceB));
        }
    }
}
