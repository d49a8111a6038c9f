/*
 * Resolves logical column names to one side's column names using a case-insensitive dictionary
 * filled once at construction from a DataSchema. The side is either given directly or picked from
 * the source and destination sides of a DataCompare. Lookups return null or false when a column
 * has no name on that side.
 */
using System;
using System.Collections.Generic;
using Belverel.DataSync.Engine;

namespace Belverel.DataSync
{
    /// <summary>
    /// When Mapping Data Sources based on a Property Map. This class can be used to determine the 
    /// Sources Column Name Mapping to the String Translation Grid.
    /// </summary>
    public class DataSchemaMapping
    {
        private readonly Dictionary<string, string> _schemaMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private DataSchemaSide _side;

        public DataSchemaMapping(DataSchema schema, DataCompare compare)
        {
            // Only a source on side A paired with a destination on side B selects the B names;
            // every other combination, including both objects on the same side, uses the A names.
            if (compare.SourceObject.Side == DataSchemaSide.DataSourceA && compare.DestObject.Side == DataSchemaSide.DataSourceB)
            {
                Initialize(schema, DataSchemaSide.DataSourceB);
            }
            else
            {
                Initialize(schema, DataSchemaSide.DataSourceA);
            }
        }

        public DataSchemaMapping(DataSchema schema, DataSchemaSide side)
        {
            Initialize(schema, side);
        }

        public DataSchemaSide Side => _side;

        private void Initialize(DataSchemaSide side)
        {
            _side = side;
        }

        private void Initialize(DataSchema map, DataSchemaSide side)
        {
            Initialize(side);

            foreach (DataSchemaItem item in map.GetIncludedColumns())
            {
                var name = side == DataSchemaSide.DataSourceB ? item.ColumnNameB : item.ColumnNameA;

                // Items with a null or empty name on the side are left out. Because keys ignore
                // case, a later item whose ColumnName differs only in case replaces an earlier
                // one.
                if (!string.IsNullOrEmpty(name))
                {
                    _schemaMap[item.ColumnName] = name;
                }
            }
        }

        public bool ColumnMapsToDestination(DataCompareColumnItem item)
        {
            return item != null && _schemaMap.ContainsKey(item.ColumnName);
        }

        public string MapColumnToDestination(DataCompareColumnItem item)
        {
            return ColumnMapsToDestination(item?.ColumnName);
        }

        public string MapColumnToDestination(DataSchemaItem item)
        {
            return ColumnMapsToDestination(item?.ColumnName);
        }

        private string ColumnMapsToDestination(string columnName)
        {
            if (columnName != null && _schemaMap.TryGetValue(columnName, out var v))
            {
                return v;
            }

            return null;
        }
    }
}
