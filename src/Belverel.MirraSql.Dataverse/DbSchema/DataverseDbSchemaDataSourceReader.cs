/*
 * Reads one Dataverse table's metadata and turns it into schema rows: one TABLE_COLUMN row per
 * mapped column, then one TABLE_CONSTRAINT row for the primary key. GetDataTable connects with the
 * connection string and retrieves entity and attribute metadata for TableName.
 * DataverseSchemaHelper builds the column map from those attributes, and ToSqlType maps each
 * column's CLR type to a DbSchemaColumnDataType. The row keys must match the layout declared in
 * GetDefaultDataSchema, so the two change together.
 */
using Microsoft.PowerPlatform.Dataverse.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Belverel.DataSync;
using Belverel.DataSync.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belverel.MirraSql.Dataverse.DbSchema
{
    public class DataverseDbSchemaDataSourceReader : DataReaderProviderBase
    {
        public string ConnectionString { get; set; }

        public string TableName { get; set; }

        /// <summary>
        /// Written into every row's Schema column and into the primary key name; the constructor
        /// does not set it, so it stays dbo unless assigned.
        /// </summary>
        public string SchemaName { get; set; } = "dbo";

        /// <summary>
        /// A null connectionString or tableName throws ArgumentNullException before any connection
        /// is attempted.
        /// </summary>
        public DataverseDbSchemaDataSourceReader(IDataSourceSecurityService securityService, string connectionString, string tableName)
        {
            ConnectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
            TableName = tableName ?? throw new ArgumentNullException(nameof(tableName));
        }

        public override DataTableStore GetDataTable(DataTableStore dt)
        {
            // Each call opens its own client and disposes it when the method returns.
            using var svc = new ServiceClient(ConnectionString);

            // The Entity filter supplies the primary id attribute name and the Attributes filter
            // supplies the attribute list, and both are used below.
            var req =  new RetrieveEntityRequest() { EntityFilters = EntityFilters.Entity | EntityFilters.Attributes, LogicalName = TableName };
            
            var resp = (RetrieveEntityResponse)svc.Execute(req);

            // The map is keyed by logical name, and ToDictionary throws if two attributes share
            // one.
            Dictionary<string, AttributeMetadata> map = resp.EntityMetadata.Attributes.ToDictionary(attribute => attribute.LogicalName);

            var metadataPrimaryId = resp.EntityMetadata.PrimaryIdAttribute;

            var sourceSchema = DataverseSchemaHelper.GetDefaultDataSchema(map, metadataPrimaryId);

            foreach (var item in sourceSchema.Map)
            {
                var r = dt.NewRow();

                var dataType = ToSqlType(item);

                r["Schema"] = SchemaName;
                r["ObjectType"] = "TABLE_COLUMN";
                r["TableName"] = TableName;
                r["Name"] = item.ColumnName;
                r["DataType"] = dataType.ToString();
                r["Length"] = item.Length;
                // Only Decimal columns get a fixed precision of 16 and scale of 4; every other
                // type reports 0 for both.
                r["Precision"] = dataType == DbSchemaColumnDataType.Decimal ? 16 : 0;
                r["Scale"] = dataType == DbSchemaColumnDataType.Decimal ? 4 : 0;
                r["NotNull"] = !item.AllowNull;
                r["ColumnDefault"] = "None";
                r["IsIdentity"] = false;
                // Every column the helper marks unique is flagged as primary key, clustered and
                // unique together, so several unique columns all carry these flags.
                r["IsPrimaryKey"] = item.Unique;
                r["IsClustered"] = item.Unique;
                r["IsUnique"] = item.Unique;
                r["Include"] = null;
                r["Columns"] = null;
                dt.Rows.Add(r);
            }

            var pk = dt.NewRow();

            // The same unique columns, in map order, become the constraint row's Columns list.
            var uniqueColumns = sourceSchema.GetUniqueColumns().Select(p => p.ColumnName).ToArray();

            var hashHelper = new HashHelper();

            // The suffix is the first six characters of a hash of the unique column names joined
            // into one string, so it changes only when that set or its order changes; e.g. dbo and
            // account give PK_dbo_account_ plus those six characters.
            var primaryKeyName = $"PK_{SchemaName}_{TableName}_{hashHelper.GetHashAsString(DataSchemaTypeConverter.ConvertTo<string>(uniqueColumns)).Substring(0, 6)}";

            pk["Schema"] = SchemaName;
            pk["ObjectType"] = "TABLE_CONSTRAINT";
            pk["TableName"] = TableName;
            pk["Name"] = primaryKeyName;
            pk["DataType"] = null;
            pk["Length"] = 0;
            pk["Precision"] = 0;
            pk["Scale"] = 0;
            pk["NotNull"] = false;
            pk["ColumnDefault"] = null;
            pk["IsIdentity"] = false;
            pk["IsPrimaryKey"] = true;
            pk["IsClustered"] = true;
            pk["IsUnique"] = true;
            pk["Include"] = null;
            pk["Columns"] = uniqueColumns;
            dt.Rows.Add(pk);

            return dt;
        }

        /// <summary>
        /// The checks run in order. A string maps to VarString only when Length is 1 to 4000, so
        /// lengths of 0 or over 4000 fall through to Text, as do unlisted types. Date, DateTime,
        /// DateTimeOffset and TimeSpan all map to DateTime.
        /// </summary>
        private static DbSchemaColumnDataType ToSqlType(DataSchemaItem item)
        {
            if (item.DataType == typeof(string) && item.Length > 0 && item.Length <= 4000) return DbSchemaColumnDataType.VarString;
            if (item.DataType == typeof(Guid)) return DbSchemaColumnDataType.UniqueIdentifier;
            if (item.DataType == typeof(int)) return DbSchemaColumnDataType.Integer;
            if (item.DataType == typeof(Date)) return DbSchemaColumnDataType.DateTime;
            if (item.DataType == typeof(DateTime)) return DbSchemaColumnDataType.DateTime;
            if (item.DataType == typeof(DateTimeOffset)) return DbSchemaColumnDataType.DateTime;
            if (item.DataType == typeof(TimeSpan)) return DbSchemaColumnDataType.DateTime;
            if (item.DataType == typeof(bool)) return DbSchemaColumnDataType.Boolean;
            if (item.DataType == typeof(long)) return DbSchemaColumnDataType.BigInteger;
            if (item.DataType == typeof(double)) return DbSchemaColumnDataType.Double;
            if (item.DataType == typeof(decimal)) return DbSchemaColumnDataType.Decimal;
            if (item.DataType == typeof(byte[])) return DbSchemaColumnDataType.Blob;
            if (item.DataType == typeof(byte)) return DbSchemaColumnDataType.TinyInt;
            return DbSchemaColumnDataType.Text;
        }

        /// <summary>
        /// Declares the columns that GetDataTable fills, and each name here must match a string key
        /// set on the rows.
        /// </summary>
        public override DataSchema GetDefaultDataSchema()
        {
            return new DataSchema()
            {
                Map = {
                    new DataSchemaItem("Schema", typeof(string), true, false, false),
                    new DataSchemaItem("ObjectType", typeof(string), true, false, true),
                    new DataSchemaItem("TableName", typeof(string), true, false, true),
                    new DataSchemaItem("Name", typeof(string), true, false, true),
                    new DataSchemaItem("DataType", typeof(string), false, false, true),
                    new DataSchemaItem("Length", typeof(int), false, false, true),
                    new DataSchemaItem("Precision", typeof(int), false, false, true),
                    new DataSchemaItem("Scale", typeof(int), false, false, true),
                    new DataSchemaItem("NotNull", typeof(bool), false, false, true),
                    new DataSchemaItem("ColumnDefault", typeof(string), false, false, true),
                    new DataSchemaItem("IsIdentity", typeof(bool), false, false, true),
                    new DataSchemaItem("IsPrimaryKey", typeof(bool), false, false, true),
                    new DataSchemaItem("IsClustered", typeof(bool), false, false, true),
                    new DataSchemaItem("IsUnique", typeof(bool), false, false, true),
                    new DataSchemaItem("Include", typeof(string[]), false, false, true),
                    new DataSchemaItem("Columns", typeof(string[]), false, false, true)
                }
            };
        }
    }
}
