/*
 * Describes how logical columns map to column names on two data sources, A and B, with per-column
 * type, length, nullability, uniqueness and read-only flags, plus schema-wide comparison settings.
 * A schema is built empty or derived from a DataTable, then turned into an empty DataTableStore
 * for one side, into a list of column info driven by a DataSchemaMapping, or into derived schemas.
 * Most derived schemas carry over IgnoreCase, EmptyStringAndNullAreEqual and DuplicateKeyMode and
 * copy their items, but ToAutoMap shares item objects and CrossApplyDataTypes alters the source
 * items in place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Belverel.DataSync
{
    /// <summary>
    /// A Property Map
    /// </summary>
    public class DataSchema
    {
        private List<DataSchemaItem> _schema;
        private bool _ignoreCase;
        private bool _emptyStringNullEqual;
        private DuplicateKeyMode _duplicateKeyMode;

        /// <summary>
        /// Initializes a new instance of the <see cref="DataSchema"/> class.
        /// </summary>
        public DataSchema()
        {
            //Variables
            EmptyStringAndNullAreEqual = false;
            DuplicateKeyMode = DuplicateKeyMode.IncludeFirst;

            //Objects
            Map = new List<DataSchemaItem>();
        }

        /// <summary>
        /// Builds one item per column, using the same name for the logical, side A and side B
        /// names, and the column's MaxLength. A column counts as unique if it is marked Unique or
        /// is part of the primary key. Types are matched by Type.Name: the listed types are kept,
        /// SByte is widened to Int16, and anything else, for example a TimeSpan or Byte[] column,
        /// becomes string.
        /// </summary>
        public DataSchema(DataTable dt) : this()
        {
            Map.Clear();

            foreach (DataColumn dc in dt.Columns)
            {
                var unique = dc.Unique;
                foreach (DataColumn pk in dt.PrimaryKey)
                {
                    if (pk.ColumnName == dc.ColumnName)
                    {
                        unique = true;
                    }
                }

                switch (dc.DataType.Name)
                {
                    case "Boolean":
                    case "DateTime":
                    case "Guid":
                    case "Int16":
                    case "Int32":
                    case "Int64":
                    case "Decimal":
                    case "Double":
                    case "Single":
                    case "Byte":
                    case "String":
                        Map.Add(new DataSchemaItem(dc.ColumnName, dc.DataType, unique, false, dc.AllowDBNull, dc.MaxLength)); break;
                    case "SByte":
                        Map.Add(new DataSchemaItem(dc.ColumnName, typeof(Int16), unique, false, dc.AllowDBNull, dc.MaxLength)); break;
                    default:
                        Map.Add(new DataSchemaItem(dc.ColumnName, typeof(string), unique, false, dc.AllowDBNull, dc.MaxLength)); break;
                }
            }
        }

        public List<DataSchemaItem> Map
        {
            get
            {
                return _schema;
            }
            set
            {
                _schema = value;
            }
        }

        public bool IgnoreCase
        {
            get { return _ignoreCase; }
            set { _ignoreCase = value; }
        }

        public bool EmptyStringAndNullAreEqual
        {
            get
            {
                return _emptyStringNullEqual;
            }
            set
            {
                _emptyStringNullEqual = value;
            }
        }

        public DuplicateKeyMode DuplicateKeyMode
        {
            get
            {
                return _duplicateKeyMode;
            }
            set
            {
                _duplicateKeyMode = value;
            }
        }

        public List<DataSchemaItem> GetIgnoredColumns()
        {
            // Returns a new list, but its items are the same objects held in Map.
            return Map.FindAll(delegate (DataSchemaItem item) { return item.Ignore; });
        }

        public List<DataSchemaItem> GetIncludedColumns()
        {
            // Returns the Map list itself rather than a copy, and it does not filter out items
            // marked Ignore, so every caller iterating it also sees ignored columns.
            return Map;
        }

        public List<DataSchemaItem> GetReadOnlyColumns()
        {
            return Map.FindAll(delegate (DataSchemaItem item) { return item.ReadOnly; });
        }

        public List<DataSchemaItem> GetUniqueColumns()
        {
            return Map.FindAll(delegate (DataSchemaItem item) { return item.Unique; });
        }

        public void ModifyMap(string name, string fromColumn, string toColumn)
        {
            DataSchemaItem Item = GetDataSchemaItem(name);

            // An unknown name leaves the schema unchanged.
            if (Item != null)
            {
                Item.ColumnNameA = fromColumn;
                Item.ColumnNameB = toColumn;
            }
        }

        /// <summary>
        /// Returns the first item whose ColumnName equals the name under ordinal, case-sensitive
        /// comparison, or null if no item matches.
        /// </summary>
        public DataSchemaItem GetDataSchemaItem(string name)
        {
            return Map.Find(delegate(DataSchemaItem item) { return item.ColumnName == name; });
        }

        public DataTableStore GetDataTable()
        {
            return GetDataTable(true);
        }

        /// <summary>
        /// Creates an empty store that copies this schema's three settings and adds a column for
        /// every item, ignored ones included. Each column takes the side A or side B name plus the
        /// logical ColumnName, with the item's type, nullability, read-only flag, length and
        /// uniqueness.
        /// </summary>
        public DataTableStore GetDataTable(bool sideIsA)
        {
            var d = new DataTableStore {EmptyStringAndNullAreEqual = this.EmptyStringAndNullAreEqual, DuplicateKeyMode = this.DuplicateKeyMode, IgnoreCase = this.IgnoreCase};

            foreach (DataSchemaItem Item in Map)
            {
                d.Columns.Add(new DataTableStoreColumn(sideIsA ? Item.ColumnNameA : Item.ColumnNameB, Item.ColumnName, Item.DataType)
                {
                    AllowDBNull = Item.AllowNull,
                    ReadOnly = Item.ReadOnly,
                    MaxLength = Item.Length,
                    Unique = Item.Unique
                });
            }

            return d;
        }

        /// <summary>
        /// Creates a Deep Copy of the Property Map
        /// </summary>
        public DataSchema Copy()
        {
            var d = new DataSchema { EmptyStringAndNullAreEqual = this.EmptyStringAndNullAreEqual, DuplicateKeyMode = this.DuplicateKeyMode, IgnoreCase = this.IgnoreCase };

            foreach (DataSchemaItem item in Map)
            {
                d.Map.Add(item.Copy());
            }

            //Return the Copied Value
            return d;
        }

        /// <summary>
        /// Same as Copy, except every item's Length becomes -1, the value that means no length
        /// limit.
        /// </summary>
        public DataSchema CopyNoLengthConstraints()
        {
            var d = new DataSchema { EmptyStringAndNullAreEqual = this.EmptyStringAndNullAreEqual, DuplicateKeyMode = this.DuplicateKeyMode, IgnoreCase = this.IgnoreCase };

            foreach (DataSchemaItem item in Map)
            {
                d.Map.Add(item.Copy(-1));
            }

            return d;
        }

        /// <summary>
        /// Converts to valid A map. As the map has be copied the this could be changed.
        /// </summary>
        /// <returns></returns>
        public DataSchema ToValidAMap()
        {
            var d = new DataSchema { EmptyStringAndNullAreEqual = this.EmptyStringAndNullAreEqual, DuplicateKeyMode = this.DuplicateKeyMode, IgnoreCase = this.IgnoreCase };

            foreach (DataSchemaItem item in Map)
            {
                // Drops items with a null side A name; an empty string is not null, so such items
                // are kept.
                if (item.ColumnNameA != null) d.Map.Add(item.Copy());
            }

            return d;
        }

        /// <summary>
        /// Converts to valid B map. As the map has be copied the this could be changed.
        /// </summary>
        /// <returns></returns>
        public DataSchema ToValidBMap()
        {
            var d = new DataSchema { EmptyStringAndNullAreEqual = this.EmptyStringAndNullAreEqual, DuplicateKeyMode = this.DuplicateKeyMode, IgnoreCase = this.IgnoreCase };

            foreach (DataSchemaItem item in Map)
            {
                // Drops items with a null side B name, keeping empty-string names in the same way
                // as ToValidAMap.
                if (item.ColumnNameB != null) d.Map.Add(item.Copy());
            }

            return d;
        }

        /// <summary>
        /// Converts to swapped the map. As the map has be copied the this could not be changed.
        /// </summary>
        /// <returns></returns>
        public DataSchema ToSwappedMap()
        {
            var d = new DataSchema { EmptyStringAndNullAreEqual = this.EmptyStringAndNullAreEqual, DuplicateKeyMode = this.DuplicateKeyMode, IgnoreCase = this.IgnoreCase };

            foreach (DataSchemaItem item in Map)
            {
                // Builds fresh items with ColumnNameA and ColumnNameB exchanged and every other
                // property carried over.
                d.Map.Add(new DataSchemaItem
                {
                    ColumnName = item.ColumnName,
                    ColumnNameA = item.ColumnNameB,
                    ColumnNameB = item.ColumnNameA,
                    DataType = item.DataType,
                    Unique = item.Unique,
                    Ignore = item.Ignore,
                    Length = item.Length,
                    ReadOnly = item.ReadOnly,
                    AllowNull = item.AllowNull,
                    Mode = item.Mode,
                    TriggerUpdate = item.TriggerUpdate
                });
            }

            return d;
        }

        /// <summary>
        /// Converts to automap.
        /// </summary>
        /// <param name="schema">The schema out.</param>
        /// <returns></returns>
        public DataSchema ToAutoMap(DataSchema schema)
        {
            var d = new DataSchema { EmptyStringAndNullAreEqual = this.EmptyStringAndNullAreEqual, DuplicateKeyMode = this.DuplicateKeyMode, IgnoreCase = this.IgnoreCase };

            foreach (DataSchemaItem item in Map)
            {
                // Keeps only items whose ColumnName also appears in the given schema, compared
                // case-sensitively, in this schema's order.
                if (schema.Map.Find(delegate(DataSchemaItem sItem) { return sItem.ColumnName == item.ColumnName; }) != null)
                {
                    // Adds the existing item object, not a copy, so later edits to an item in the
                    // result also change this schema.
                    d.Map.Add(item);
                }
            }

            return d;
        }

        public List<DataSchemaMapColumnInfo> ToColumnMappingInfo(DataSchemaMapping mapping)
        {
            // Capacity is the full item count, which is an upper bound because unmapped items are
            // skipped.
            var d = new List<DataSchemaMapColumnInfo>(Map.Count);

            foreach (var item in GetIncludedColumns())
            {
                // The mapping decides which side's name is used, and a null or empty result leaves
                // the column out. Example: with a side B mapping, an item with ColumnName Id and
                // ColumnNameB CustomerId yields SourceColumnName CustomerId and TableColumnName
                // Id.
                var name = mapping.MapColumnToDestination(item);

                if (!string.IsNullOrEmpty(name))
                {
                    d.Add(new DataSchemaMapColumnInfo()
                    {
                        SourceColumnName = name,
                        TableColumnName = item.ColumnName,
                        DataType = item.DataType
                    });
                }
            }

            return d;
        }

        public static DataSchema CrossApplyDataTypes(DataSchema source, DataSchema currentMap)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (currentMap == null) throw new ArgumentNullException(nameof(currentMap));

            // Keys are case-sensitive column names, and a duplicate or null ColumnName in source
            // makes ToDictionary throw.
            var emap = source.Map.ToDictionary(a => a.ColumnName);

            foreach (var item in currentMap.Map)
            {
                // Items of currentMap whose name is not in source are not added to the result.
                if (emap.TryGetValue(item.ColumnName, out var result))
                {
                    // Writes onto source's own item objects, so source changes too. Example:
                    // source Id as Int32 and currentMap Id as Int64 with length 8 gives Id as
                    // Int64 with length 8 in both the result and source.
                    result.DataType = item.DataType;
                    result.AllowNull = item.AllowNull;
                    result.Length = item.Length;
                }
            }

            // The new schema gets default settings rather than source's IgnoreCase,
            // EmptyStringAndNullAreEqual and DuplicateKeyMode.
            return new DataSchema()
            {
                Map = emap.Values.ToList()
            };
        }
    }
}
