/*
 * Matches the rows of two stores by their text key and sorts them into three lists for a writer.
 * Compare first indexes the target rows by key, then walks the source rows, pairing each with at
 * most one target row and comparing the non-key, non-ignored, writable columns through AreEqual.
 * Unpaired source rows go to Missing, paired rows with a differing triggering column go to
 * Changed, and target rows left unpaired go to Added. The lists only grow across calls to Compare,
 * and Dispose empties them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Belverel.DataSync.Interfaces;

namespace Belverel.DataSync.Engine
{
    /// <summary>
    /// Matches source and target rows by key: Missing holds source-only rows, Added target-only
    /// rows and Changed the rows of both whose compared columns differ.
    /// </summary>
    public class DataCompare : IDisposable
    {
        public DataCompare(IDataSourceReader sourceObject, IDataSourceReader destObject)
        {
            SourceObject = sourceObject;
            DestObject = destObject;
        }

        public IDataSourceReader SourceObject { get; }

        public IDataSourceReader DestObject { get; }

        public List<DataCompareItem> Changed { get; } = new List<DataCompareItem>();

        public List<DataCompareItem> Added { get; } = new List<DataCompareItem>();

        public List<DataCompareItem> Missing { get; } = new List<DataCompareItem>();

        public void Compare(DataTableStore source, DataTableStore target, DataSchema map, DataCompareSettings settings)
        {
            var compared = map.Map.Where(c => !c.Unique && !c.Ignore && !c.ReadOnly).ToList();
            // Keys come from GetKey with the settings' IgnoreCase, so with it on, "ab" and "AB"
            // share one upper-cased key on both sides.
            var targetRows = new Dictionary<string, DataTableStoreRow>(StringComparer.Ordinal);
            var matched = new HashSet<DataTableStoreRow>();

            // Rows without a key match nothing, so a table without one is replaced whole.
            foreach (var row in target.Rows)
            {
                var key = target.GetKey(row, settings.IgnoreCase);
                // TryAdd keeps the first target row for a repeated key; later rows with that key
                // stay unmatched and end up in Added.
                if (key != null) targetRows.TryAdd(key, row);
            }

            foreach (var row in source.Rows)
            {
                var key = source.GetKey(row, settings.IgnoreCase);

                // matched.Add fails when an earlier source row already took this target row, so a
                // second source row with the same key lands in Missing.
                if (key == null || !targetRows.TryGetValue(key, out var targetRow) || !matched.Add(targetRow))
                {
                    Missing.Add(new DataCompareItem(row));
                    continue;
                }

                var item = new DataCompareItem(row);
                // Example: if Price (TriggerUpdate) and Note (not) both differ, the item lists
                // both columns and joins Changed; if only Note differs, the item is dropped.
                var triggered = false;

                foreach (var column in compared)
                {
                    var before = targetRow[column.ColumnName];
                    var after = row[column.ColumnName];

                    if (column.Mode == DataSchemaCompareMode.TargetNotEqual && !AreEqual(after, before, settings))
                    {
                        item.Columns.Add(new DataCompareColumnItem { ColumnName = column.ColumnName, BeforeColumnValue = before, AfterColumnValue = after });
                        // A column that does not trigger an update is still written when another one does.
                        triggered |= column.TriggerUpdate;
                    }
                }

                if (triggered)
                {
                    Changed.Add(item);
                }
            }

            // Keyless target rows never enter matched, so each of them is added here.
            Added.AddRange(target.Rows.Where(r => !matched.Contains(r)).Select(r => new DataCompareItem(r)));
        }

        private static bool AreEqual(object a, object b, DataCompareSettings settings)
        {
            // With both whitespace and empty-string settings on, "  " trims to "" and then becomes
            // null, so it equals null.
            if (a is string sa && settings.IgnoreWhiteSpace) a = sa.Trim();
            if (b is string sb && settings.IgnoreWhiteSpace) b = sb.Trim();

            if (settings.EmptyStringAndNullAreEqual)
            {
                if (a is string { Length: 0 }) a = null;
                if (b is string { Length: 0 }) b = null;
            }

            if (a == null || b == null)
            {
                return a == null && b == null;
            }

            // Strings are handled before the IEnumerable branch, so they are never compared char
            // by char.
            if (a is string x && b is string y)
            {
                return string.Equals(x, y, settings.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            }

            // Arrays compare by their items.
            if (a is IEnumerable ea && b is IEnumerable eb)
            {
                var la = ea.Cast<object>().ToList();
                var lb = eb.Cast<object>().ToList();
                // Items recurse through AreEqual with the same settings; byte arrays {1,2} and
                // {1,2} are equal, while {1,2} and {1,2,3} fail the count check.
                return la.Count == lb.Count && la.Zip(lb).All(p => AreEqual(p.First, p.Second, settings));
            }

            // Other values use their own Equals, so a boxed int 1 and a long 1L count as
            // different.
            return a.Equals(b);
        }

        /// <summary>
        /// Only the three lists are cleared; the two readers are left as they are.
        /// </summary>
        public void Dispose()
        {
            Changed.Clear();
            Added.Clear();
            Missing.Clear();
        }
    }

    public class DataCompareSettings
    {
        /// <summary>
        /// A fresh instance each time, so changing it affects only its user.
        /// </summary>
        public static DataCompareSettings Default => new DataCompareSettings();

        public bool IgnoreWhiteSpace { get; set; }

        public bool IgnoreCase { get; set; }

        public bool EmptyStringAndNullAreEqual { get; set; }

        public DuplicateKeyMode DuplicateKeyMode { get; set; }
    }

    /// <summary>
    /// One row of a compare: the source row for adds and changes, the target row for deletes;
    /// Columns names the changed columns.
    /// </summary>
    public class DataCompareItem
    {
        public DataCompareItem(DataTableStoreRow row)
        {
            Row = row;
        }

        public DataTableStoreRow Row { get; }

        /// <summary>
        /// Stays empty for rows placed in Missing or Added; filled only for paired rows whose
        /// compared columns differ.
        /// </summary>
        public List<DataCompareColumnItem> Columns { get; } = new List<DataCompareColumnItem>();
    }

    public class DataCompareColumnItem
    {
        public string ColumnName { get; set; }

        public object BeforeColumnValue { get; set; }

        public object AfterColumnValue { get; set; }
    }
}
