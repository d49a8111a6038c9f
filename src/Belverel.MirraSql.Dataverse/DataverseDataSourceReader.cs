/*
 * Reads one Dataverse table into a DataTableStore and answers metadata questions about a Dataverse
 * environment. GetDataTable pages through the table in versionnumber order, starting after
 * VersionNumber when it is set. It turns each attribute into a plain value for its schema column
 * through a per-column callback, and it records the highest versionnumber seen in
 * MaxOfVersionNumber. GetDefaultDataSchema turns the table's attribute metadata into a DataSchema
 * through DataverseSchemaHelper. Each static helper opens its own ServiceClient from a connection
 * string to list entities, test for rows, or read the newest modifiedon or versionnumber.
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
using Belverel.DataSync.Interfaces;

namespace Belverel.MirraSql.Dataverse
{
    public class DataverseDataSourceReader : DataReaderProviderBase
    {
        public string ConnectionString { get; set; }
        public string TableName { get; set; }
        /// <summary>
        /// Rows requested per page, sent as the Count of PagingInfo; the default is 5000.
        /// </summary>
        public int PageSize { get; set; } = 5000;

        /// <summary>
        /// Lower bound for incremental reads: when it is above 0, only rows with a greater
        /// versionnumber are fetched, and 0 or less reads the whole table.
        /// </summary>
        public long VersionNumber { get; set; }

        /// <summary>
        /// Highest versionnumber seen by GetDataTable. It is only raised through Math.Max and never
        /// reset there, so repeated calls on one instance keep the maximum across all of them.
        /// </summary>
        public long MaxOfVersionNumber { get; set; } = 0;

        public DataverseDataSourceReader(IDataSourceSecurityService securityService, string connectionString, string tableName)
        {
            this.SecurityService = securityService ?? throw new ArgumentNullException(nameof(securityService));

            this.ConnectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
            this.TableName = tableName ?? throw new ArgumentNullException(nameof(tableName));
        }

        public override DataTableStore GetDataTable(DataTableStore dt)
        {
            var schemaMap = new DataSchemaMapping(SchemaMap, Side);
            var columns = SchemaMap.GetIncludedColumns();
            // The client is disposed when the method returns, after every page has been read.
            using var svc = new ServiceClient(this.ConnectionString);            
            
            // ColumnSet(false) starts with no columns, so only the included schema columns added
            // below are requested; paging starts at page 1.
            var qe = new QueryExpression(TableName)
            {
                ColumnSet = new ColumnSet(false),
                PageInfo = new PagingInfo()
                {
                    PageNumber = 1,
                    Count = PageSize
                }
            };
            qe.ColumnSet.Columns.AddRange(columns.Select(c => c.ColumnName));

            if (this.VersionNumber > 0)
            {
                qe.Criteria.AddCondition(new ConditionExpression("versionnumber", ConditionOperator.GreaterThan, this.VersionNumber));
            }
            // Ascending versionnumber order makes rows arrive oldest change first, so the last row
            // read carries the newest version.
            qe.Orders.Add(new OrderExpression("versionnumber", OrderType.Ascending));

            var moreRecords = true;
            var hasData = true;

            // The loop ends when the server reports no more records or when the store returns
            // ABORT for a row.
            while (moreRecords && hasData)
            {
                var request = new RetrieveMultipleRequest
                {
                    Query = qe
                };

                var response = (RetrieveMultipleResponse)svc.Execute(request);
                var entityCollection = response.EntityCollection;
                
                foreach (var itemRow in entityCollection.Entities)
                {
                    // The callback is asked for one value per included column and turns the raw
                    // attribute into a plain value that fits the column's DataType.
                    var state = dt.Rows.Add(schemaMap, columns, (item, columnName) =>
                    {                        
                        var name = columnName;                        
                        
                        // Every row's versionnumber feeds MaxOfVersionNumber, so versionnumber has
                        // to be among the included columns for it to be tracked.
                        if (columnName.Equals("versionnumber"))
                        {
                            MaxOfVersionNumber = Math.Max(MaxOfVersionNumber, DataSchemaTypeConverter.ConvertTo<long>(itemRow[columnName]));
                        }

                        // When the exact column is absent from the row, a base attribute name is
                        // tried instead. A 'yominame' suffix drops 8 characters, and a 'code',
                        // 'name' or 'type' suffix drops 4, so 'parentcustomeridname' falls back to
                        // 'parentcustomerid'.
                        if (columnName.EndsWith("yominame"))
                        {
                            name = columnName.Substring(0, columnName.Length - 8);
                        }
                        else if (columnName.EndsWith("code") || columnName.EndsWith("name") || columnName.EndsWith("type"))
                        {
                            name = columnName.Substring(0, columnName.Length - 4);
                        }

                        // The exact name wins over the stripped name, and when neither is present
                        // the value is null.
                        var result = itemRow.Attributes.TryGetValue(columnName, out var colValue) ? colValue :
                                     itemRow.Attributes.TryGetValue(name, out var nameValue) ? nameValue : null;
                        
                        // An option set becomes its integer value and is returned at once.
                        if (result is OptionSetValue option)
                        {
                            return option.Value;
                        }

                        // A managed property is unwrapped to its bool, which still goes through
                        // the null and string handling below.
                        if (result is BooleanManagedProperty mp)
                        {
                            result = mp.Value;
                        }

                        // A lookup can fill three kinds of column: a Guid column gets the Id, a
                        // column not ending in 'name' (such as one ending in 'type') gets the
                        // target table's logical name, and a 'name' column gets the display name.
                        if (result is EntityReference entityReference)
                        {
                            if (item.DataType == typeof(Guid))
                            {
                                return entityReference.Id;
                            }

                            if (!columnName.EndsWith("name"))
                            {
                                return entityReference.LogicalName;
                            }

                            return entityReference.Name;
                        }

                        // Money is returned as its decimal amount.
                        if (result is Money money)
                        {
                            return money.Value;
                        }
                        
                        // A non-nullable column gets a default instead of null: false for bool, an
                        // empty string for string, and a boxed int 0 for the numeric types. Any
                        // other type stays null.
                        if (result == null && !item.AllowNull)
                        {
                            if (item.DataType == typeof(bool))
                            {
                                result = false;
                            }

                            if (item.DataType == typeof(string))
                            {
                                result = string.Empty;
                            }

                            if (item.DataType == typeof(int) ||
                                item.DataType == typeof(long) ||
                                item.DataType == typeof(double) ||
                                item.DataType == typeof(decimal))
                            {
                                result = 0;
                            }
                        }

                        // Strings are length-checked only when the schema gives a positive length;
                        // -1 means unbounded and skips the check.
                        if (item.DataType == typeof(string) && item.Length > 0)
                        {
                            var cv = DataSchemaTypeConverter.ConvertTo<string>(result);

                            // For example, with Length 100 a 120-character value logs a warning
                            // and returns only its first 100 characters.
                            if (cv?.Length > item.Length)
                            {
                                Log.LogEvent(LogSeverity.Warning, "DataverseDataSourceReader", $"Truncating value of column '{TableName}.{columnName}' from length {cv.Length} to {item.Length}", null, null);
                                return cv.Substring(0, item.Length);
                            }

                            return cv;
                        }
                        
                        return result;
                    });
                    
                    // Check to see if we aborted processing.
                    if (state == DataTableStore.ABORT)
                    {
                        // Setting moreRecords ends the outer paging loop as well as this inner
                        // one.
                        moreRecords = false;
                        break;
                    }
                }

                // The next page is requested with the incremented page number plus the paging
                // cookie from the server.
                if (entityCollection.MoreRecords)
                {
                    qe.PageInfo.PageNumber++;
                    qe.PageInfo.PagingCookie = entityCollection.PagingCookie;
                }
                else
                {
                    hasData = false;
                }
            }

            return dt;
        }

        /// <summary>
        /// Reads entity and attribute metadata in one call and keys the attributes by logical name
        /// for DataverseSchemaHelper, which puts the primary id attribute first.
        /// </summary>
        public override DataSchema GetDefaultDataSchema()
        {
            using var svc = new ServiceClient(this.ConnectionString);
            var request = new RetrieveEntityRequest
            {
                EntityFilters = EntityFilters.Attributes | EntityFilters.Entity,
                LogicalName = TableName
            };

            var entityMetadata = ((RetrieveEntityResponse)svc.Execute(request)).EntityMetadata;
            var metadataColumns = entityMetadata.Attributes.ToDictionary((attribute) => attribute.LogicalName);
            var entityId = entityMetadata.PrimaryIdAttribute;

            return DataverseSchemaHelper.GetDefaultDataSchema(metadataColumns, entityId);            
        }

        /// <summary>
        /// Returns the logical names of every entity in the environment, except those that start
        /// with one of the five prefixes tested below.
        /// </summary>
        public static List<string> GetEntities(string connectionString)
        {
            var entities = new List<string>();
            using var svc = new ServiceClient(connectionString);
            var request = new RetrieveAllEntitiesRequest()
            {
                EntityFilters = EntityFilters.Entity
            };

            var response = (RetrieveAllEntitiesResponse)svc.Execute(request);

            foreach (EntityMetadata entityMetadata in response.EntityMetadata)
            {
                // Skip out Dynamics 365 Entities
                var lName = entityMetadata.LogicalName;
                
                if (!lName.StartsWith("msdyn_") && !lName.StartsWith("msdyncrm_") && !lName.StartsWith("msdynmkt_") && !lName.StartsWith("mspp_") && !lName.StartsWith("msfp_"))
                {                    
                    entities.Add(lName);
                }                 
            }

            // Sort the entities list before returning it back
            return entities.OrderBy(e => e).ToList();
        }

        /// <summary>
        /// TopCount 1 limits the result to 0 or 1, so the value tells whether the table has any row
        /// rather than how many rows it has.
        /// </summary>
        public static int GetTableCount(string connectionString, string tableName)
        {
            using var svc = new ServiceClient(connectionString);

            // Retrieve records.
            var c = new QueryExpression(tableName)
            {
                ColumnSet = new ColumnSet(false),
                TopCount = 1
            };

            var result = svc.RetrieveMultiple(c);
            return result.Entities.Count;
        }

        /// <summary>
        /// Finds the newest modifiedon by sorting descending and taking one row; when the table has
        /// no rows, the converter receives null.
        /// </summary>
        public static DateTime? GetLastModified(string connectionString, string tableName)
        {
            using var svc = new ServiceClient(connectionString);

            // Retrieve records.
            var c = new QueryExpression(tableName)
            {
                ColumnSet = new ColumnSet(false),
                TopCount = 1,
                Orders = {
                    new OrderExpression("modifiedon", OrderType.Descending)
                }
            };

            c.ColumnSet.AddColumn("modifiedon");

            return DataSchemaTypeConverter.ConvertTo<DateTime?>(svc.RetrieveMultiple(c).Entities.FirstOrDefault()?.Attributes["modifiedon"]);
        }

        /// <summary>
        /// Returns the highest versionnumber in the table, or 0 when it has no rows. NoLock asks
        /// for the read to be made without shared locks.
        /// </summary>
        public static long GetLastVersionNumber(string connectionString, string tableName)
        {
            using var svc = new ServiceClient(connectionString);

            // Retrieve records.
            var c = new QueryExpression(tableName)
            {
                ColumnSet = new ColumnSet(false),
                TopCount = 1,
                NoLock = true,
                Orders = {
                    new OrderExpression("versionnumber", OrderType.Descending)
                }
            };

            c.ColumnSet.AddColumn("versionnumber");

            return DataSchemaTypeConverter.ConvertTo<long>(svc.RetrieveMultiple(c).Entities.FirstOrDefault()?.Attributes["versionnumber"] ?? 0);
        }
    }
}
