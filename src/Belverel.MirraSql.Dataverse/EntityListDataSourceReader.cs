/*
 * Produces one row per Dataverse table describing its sync state, rather than reading the table's
 * data. GetDataTable lists every entity and keeps only the requested table names when any were
 * given. It then queries each table's highest versionnumber through GetLastVersionNumber and fills
 * the row's columns from that result and the table's name. GetDefaultDataSchema describes those
 * six columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.PowerPlatform.Dataverse.Client;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Belverel.DataSync;

namespace Belverel.MirraSql.Dataverse
{
    public class EntityListDataSourceReader : DataReaderProviderBase
    {
        private readonly string _schemaName;
        private readonly string _connectionString;
        /// <summary>
        /// Built from the constructor argument; a null argument gives an empty list, which means
        /// rows are produced for every entity.
        /// </summary>
        private readonly List<string> _tableNames;

        public EntityListDataSourceReader(string connectionString, string schemaName, IEnumerable<string> tableNames)
        {
            this._schemaName = schemaName;
            this._connectionString = connectionString;
            this._tableNames = new List<string>(tableNames ?? Enumerable.Empty<string>());
        }

        public override DataTableStore GetDataTable(DataTableStore dt)
        {
            var schemaMap = new DataSchemaMapping(SchemaMap, Side);
            var columns = SchemaMap.GetIncludedColumns();

            using var svc = new ServiceClient(_connectionString);
            // Turning off the affinity cookie stops the client's requests being pinned to one
            // server node.
            svc.EnableAffinityCookie = false;

            var request = new RetrieveAllEntitiesRequest
            {
                EntityFilters = EntityFilters.Entity
            };

            // Only entity-level metadata is fetched, sorted by logical name so rows are added in
            // that order.
            List<(string LogicalName, DateTime? ModifiedOn, string CollectionSchemaName)> entitiesList = ((RetrieveAllEntitiesResponse)svc.Execute(request))
                .EntityMetadata.Select((p) => (p.LogicalName, p.ModifiedOn, p.CollectionSchemaName))
                .OrderBy((p) => p.LogicalName)
                .ToList();

            // A name in _tableNames that matches no entity produces no row.
            entitiesList = this._tableNames.Count > 0 ? entitiesList.Where(p => _tableNames.Contains(p.LogicalName)).ToList() : entitiesList;

            foreach (var table in entitiesList)
            {
                // This makes one query per table on the shared client. A failure is returned
                // rather than thrown, so one failing table does not stop the others.
                var lastVersionNumber = GetLastVersionNumber(svc, table.LogicalName);
                var unsyncable = new string[] { "msdyn_", "msdyncrm_", "msdynmkt_", "mspp_", "msfp_", "webresource" }.Any(prefix => table.LogicalName.StartsWith(prefix));
                // A table is enabled only when its version query succeeded and its name starts
                // with none of the excluded prefixes. A table with no rows still counts, with
                // version 0.
                var enabled = lastVersionNumber.LastVersionNumber.HasValue && !unsyncable;

                dt.Rows.AddWithIdentifier(schemaMap, columns, (item, columnName) =>
                {                    
                    switch (columnName)
                    {                        
                        case "SchemaName":
                            {
                                return _schemaName;
                            }
                        case "TableName":
                            {
                                return table.LogicalName;
                            }
                        case "VersionNumber":
                            {
                                return lastVersionNumber.LastVersionNumber;
                            }
                        // Holds the exception serialized by ExceptionWrapper; without an
                        // exception, the break falls through to the null return below.
                        case "LastErrorMessage":
                            {
                                if (lastVersionNumber.Exception != null)
                                {
                                    return new ExceptionWrapper<Exception>(lastVersionNumber.Exception).ExceptionXml;
                                }
                                break;
                            }
                        case "Enabled":
                            {
                                return enabled ? 1 : 0;
                            }
                        // Status always starts at 0 for every row.
                        case "Status":
                            {
                                return 0;
                            }
                    }

                    // Any column not named above gets null.
                    return null;
                });
            }

            return dt;
        }

        public override DataSchema GetDefaultDataSchema()
        {
            // SchemaName and TableName are the non-nullable pair, set with the same flag that
            // DataverseSchemaHelper gives the primary id column.
            return new DataSchema
            {
                Map =
                {
                    new DataSchemaItem("SchemaName",typeof(string), true, false, false, -1),
                    new DataSchemaItem("TableName",typeof(string), true, false, false, -1),
                    new DataSchemaItem("Status",typeof(int), false, false, true, -1),
                    new DataSchemaItem("VersionNumber", typeof(long), false, false, true, -1),
                    new DataSchemaItem("LastErrorMessage",typeof(string), false, false, true, -1),
                    new DataSchemaItem("Enabled", typeof(int), false, false, true, -1)
                }
            };
        }

        /// <summary>
        /// Returns the highest versionnumber, 0 for a table with no rows, or null together with the
        /// exception thrown by the query or the conversion.
        /// </summary>
        public (long? LastVersionNumber, Exception Exception) GetLastVersionNumber(ServiceClient svc, string tableName)
        {
            // Retrieve records.
            var qe = new QueryExpression(tableName)
            {
                ColumnSet = new ColumnSet(false),
                TopCount = 1,
                NoLock = true,
                Orders = {
                    new OrderExpression("versionnumber", OrderType.Descending)
                }
            };

            qe.ColumnSet.AddColumn("versionnumber");

            try
            {
                return (DataSchemaTypeConverter.ConvertTo<long?>(svc.RetrieveMultiple(qe).Entities.FirstOrDefault()?.Attributes["versionnumber"] ?? 0), null);
            }
            catch (Exception ex)
            {
                return (null, ex);
            }
        }
    }
}
