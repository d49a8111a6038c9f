using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Belverel.DataSync
{
    /// <summary>
    /// Rows of one side of a synchronisation, stored under the logical column names; the unique
    /// columns form the key.
    /// </summary>
    public class DataTableStore : IDisposable
    {
        /// <summary>
        /// Returned by Rows.Add when the store no longer takes rows, so readers stop early.
        /// </summary>
        public const int ABORT = -1;

        private readonly Dictionary<string, DataTableStoreRow> _keys = new Dictionary<string, DataTableStoreRow>(StringComparer.Ordinal);
        private bool _disposed;

        public DataTableStore()
        {
            Columns = new List<DataTableStoreColumn>();
            Rows = new DataTableStoreRowCollection(this);
            DuplicateKeys = new List<string>();
        }

        public bool EmptyStringAndNullAreEqual { get; set; }

        public DuplicateKeyMode DuplicateKeyMode { get; set; }

        public bool IgnoreCase { get; set; }

        public List<DataTableStoreColumn> Columns { get; }

        public DataTableStoreRowCollection Rows { get; }

        public List<string> DuplicateKeys { get; }

        public bool HasDuplicates => DuplicateKeys.Count > 0;

        public DataTableStoreRow NewRow()
        {
            return new DataTableStoreRow(this);
        }

        /// <summary>
        /// The key columns and the key values of every row, for a keyed read of the other side.
        /// </summary>
        public DataTableKeySet AsKeySet(DataSchema map)
        {
            var keyColumns = map.GetUniqueColumns();
            var values = new List<object>(Rows.Count);

            foreach (var row in Rows)
            {
                values.Add(keyColumns.Count == 1 ? row[keyColumns[0].ColumnName] : keyColumns.Select(c => row[c.ColumnName]).ToArray());
            }

            return new DataTableKeySet(keyColumns, values);
        }

        internal int IndexOf(string columnName)
        {
            var index = Columns.FindIndex(c => string.Equals(c.ColumnName, columnName, StringComparison.OrdinalIgnoreCase));

            if (index < 0)
            {
                throw new ArgumentException($"The column '{columnName}' is not in the table.", nameof(columnName));
            }

            return index;
        }

        /// <summary>
        /// The key of a row as text, or null when the table has no unique column.
        /// </summary>
        internal string GetKey(DataTableStoreRow row, bool ignoreCase)
        {
            var parts = Columns.Where(c => c.Unique).Select(c => Convert.ToString(row[c.ColumnName], CultureInfo.InvariantCulture) ?? string.Empty).ToList();

            if (parts.Count == 0)
            {
                return null;
            }

            var key = string.Join("\u001f", parts);
            return ignoreCase ? key.ToUpperInvariant() : key;
        }

        internal int AddRow(DataTableStoreRow row)
        {
            if (_disposed)
            {
                return ABORT;
            }

            var key = GetKey(row, IgnoreCase);

            if (key != null)
            {
                // IncludeFirst keeps the row already stored and records the repeated key.
                if (_keys.ContainsKey(key))
                {
                    DuplicateKeys.Add(key);
                    return 0;
                }

                _keys.Add(key, row);
            }

            Rows.List.Add(row);
            return 1;
        }

        public void Dispose()
        {
            _disposed = true;
            _keys.Clear();
            Rows.List.Clear();
        }
    }

    public class DataTableStoreColumn
    {
        /// <param name="name">The column's name on the side the table was made for.</param>
        /// <param name="columnName">The logical name the rows are stored under.</param>
        /// <param name="dataType">The type every value is converted to.</param>
        public DataTableStoreColumn(string name, string columnName, Type dataType)
        {
            Name = name;
            ColumnName = columnName;
            DataType = dataType;
        }

        public string Name { get; }

        public string ColumnName { get; }

        public Type DataType { get; }

        public bool AllowDBNull { get; set; }

        public bool ReadOnly { get; set; }

        public int MaxLength { get; set; }

        public bool Unique { get; set; }
    }

    public class DataTableStoreRow
    {
        private readonly DataTableStore _table;
        private readonly object[] _values;

        internal DataTableStoreRow(DataTableStore table)
        {
            _table = table;
            _values = new object[table.Columns.Count];
        }

        /// <summary>
        /// Values are converted to the column's DataType as they are set.
        /// </summary>
        public object this[string columnName]
        {
            get => _values[_table.IndexOf(columnName)];
            set
            {
                var index = _table.IndexOf(columnName);
                _values[index] = DataSchemaTypeConverter.ConvertTo(value, _table.Columns[index].DataType);
            }
        }
    }

    /// <summary>
    /// The rows of a store in the order they were added; adding is safe from several threads.
    /// </summary>
    public class DataTableStoreRowCollection : IEnumerable<DataTableStoreRow>
    {
        private readonly DataTableStore _table;
        private readonly object _lock = new object();

        internal DataTableStoreRowCollection(DataTableStore table)
        {
            _table = table;
        }

        internal List<DataTableStoreRow> List { get; } = new List<DataTableStoreRow>();

        public int Count => List.Count;

        public int Add(DataTableStoreRow row)
        {
            lock (_lock)
            {
                return _table.AddRow(row);
            }
        }

        /// <summary>
        /// Builds a row from a value for each column, asked for by the column and its name on the
        /// mapping's side; columns without a name on that side are left empty.
        /// </summary>
        public int Add(DataSchemaMapping mapping, IEnumerable<DataSchemaItem> columns, Func<DataSchemaItem, string, object> valueOf)
        {
            var row = _table.NewRow();

            foreach (var item in columns)
            {
                var name = mapping.MapColumnToDestination(item);

                if (name != null)
                {
                    row[item.ColumnName] = valueOf(item, name);
                }
            }

            return Add(row);
        }

        public int AddWithIdentifier(DataSchemaMapping mapping, IEnumerable<DataSchemaItem> columns, Func<DataSchemaItem, string, object> valueOf)
        {
            return Add(mapping, columns, valueOf);
        }

        public IEnumerator<DataTableStoreRow> GetEnumerator() => List.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// The key column(s) of a store and the key values of its rows (an object[] each for a composite key).
    /// </summary>
    public class DataTableKeySet
    {
        public DataTableKeySet(List<DataSchemaItem> keyColumns, List<object> keyValues)
        {
            KeyColumns = keyColumns;
            KeyValues = keyValues;
        }

        public List<DataSchemaItem> KeyColumns { get; }

        public DataSchemaItem KeyColumn => KeyColumns.FirstOrDefault();

        public bool IsCompositeKeySet => KeyColumns.Count > 1;

        public IEnumerable<object> KeyValues { get; }
    }
}
