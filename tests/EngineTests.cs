/*
 * Tests the DataSync engine in memory, with no database. Schema builds a DataSchema from items,
 * Store fills a DataTableStore from value arrays by column position, and Compare runs DataCompare
 * on a source and a target store. DataCompare sorts rows into Missing, Added and Changed,
 * following the key flags, the compare settings and the per-column flags. Further tests cover
 * duplicate keys and concurrent adds in a store, key sets, the type converter, schemas taken from
 * a System.Data table, and an operation given an unknown sync option.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Belverel.DataSync;
using Belverel.DataSync.Engine;
using Xunit;

namespace MirraSql.Tests
{
    public class EngineTests
    {
        private static DataSchema Schema(params DataSchemaItem[] items)
        {
            var schema = new DataSchema();
            // Items enter Map in the order given; Store depends on that order to match values to
            // columns.
            schema.Map.AddRange(items);
            return schema;
        }

        private static DataTableStore Store(DataSchema schema, params object[][] rows)
        {
            var store = schema.GetDataTable();

            foreach (var values in rows)
            {
                var row = store.NewRow();
                // Values are placed by position: the i-th value goes to the column of the i-th map
                // item.
                for (var i = 0; i < values.Length; i++) row[schema.Map[i].ColumnName] = values[i];
                store.Rows.Add(row);
            }

            return store;
        }

        private static DataCompare Compare(DataSchema schema, object[][] source, object[][] target, DataCompareSettings settings = null)
        {
            var compare = new DataCompare(null, null);
            // When no settings are passed, DataCompareSettings.Default is used.
            compare.Compare(Store(schema, source), Store(schema, target), schema, settings ?? DataCompareSettings.Default);
            return compare;
        }

        [Fact]
        public void RowsMatchBySingleAndCompositeKeys()
        {
            // The first flag, set only on id, makes id the column that rows are matched on.
            var single = Schema(new DataSchemaItem("id", typeof(int), true, false, false), new DataSchemaItem("name", typeof(string), false, false, true));
            var compare = Compare(single,
                new[] { new object[] { 1, "a" }, new object[] { 2, "b" }, new object[] { 3, "c" } },
                new[] { new object[] { "2", "b" }, new object[] { 3, "changed" }, new object[] { 4, "d" } });

            // Missing holds source rows absent from the target (id 1); Added holds target rows
            // absent from the source (id 4).
            Assert.Equal(new object[] { 1 }, compare.Missing.Select(i => i.Row["id"]));
            Assert.Equal(new object[] { 4 }, compare.Added.Select(i => i.Row["id"]));
            var changed = Assert.Single(compare.Changed);
            Assert.Equal(3, changed.Row["id"]);
            // For the changed row, BeforeColumnValue is the target's value and AfterColumnValue is
            // the source's.
            Assert.Equal(("name", "changed", "c"), (changed.Columns.Single().ColumnName, changed.Columns.Single().BeforeColumnValue, changed.Columns.Single().AfterColumnValue));

            var composite = Schema(new DataSchemaItem("a", typeof(int), true, false, false), new DataSchemaItem("b", typeof(string), true, false, false), new DataSchemaItem("v", typeof(int), false, false, true));
            // With a and b together as the key, (1, y) matches on both sides, (1, x) exists only
            // in the source and (2, x) only in the target.
            compare = Compare(composite,
                new[] { new object[] { 1, "x", 1 }, new object[] { 1, "y", 2 } },
                new[] { new object[] { 1, "y", 2 }, new object[] { 2, "x", 1 } });

            Assert.Equal("x", Assert.Single(compare.Missing).Row["b"]);
            Assert.Equal(2, Assert.Single(compare.Added).Row["a"]);
            Assert.Empty(compare.Changed);
        }

        [Fact]
        public void ChangesFollowTheSettingsAndTheColumnFlags()
        {
            // Builds id, text and a string[] tags column, letting a test set one flag on text
            // before the schema is made.
            DataSchema TextSchema(Action<DataSchemaItem> flag = null)
            {
                var text = new DataSchemaItem("text", typeof(string), false, false, true);
                flag?.Invoke(text);
                return Schema(new DataSchemaItem("id", typeof(int), true, false, false), text,
                    new DataSchemaItem("tags", typeof(string[]), false, false, true));
            }

            // Tags are equal arrays on both sides, so any change counted comes from text alone.
            int Changes(object source, object target, DataCompareSettings settings, DataSchema schema = null) =>
                Compare(schema ?? TextSchema(), new[] { new object[] { 1, source, new[] { "a", "b" } } }, new[] { new object[] { 1, target, new[] { "a", "b" } } }, settings).Changed.Count;

            var plain = DataCompareSettings.Default;
            // By default a difference in case, in surrounding spaces, or between empty and null
            // counts as a change; each setting removes only its own case.
            Assert.Equal(1, Changes("ABC", "abc", plain));
            Assert.Equal(0, Changes("ABC", "abc", new DataCompareSettings { IgnoreCase = true }));
            Assert.Equal(1, Changes(" a ", "a", plain));
            Assert.Equal(0, Changes(" a ", "a", new DataCompareSettings { IgnoreWhiteSpace = true }));
            Assert.Equal(1, Changes("", null, plain));
            Assert.Equal(0, Changes("", null, new DataCompareSettings { EmptyStringAndNullAreEqual = true }));
            // Setting Ignore, ReadOnly or TriggerUpdate false on text stops a text difference from
            // marking the row changed.
            Assert.Equal(0, Changes("x", "y", plain, TextSchema(i => i.Ignore = true)));
            Assert.Equal(0, Changes("x", "y", plain, TextSchema(i => i.ReadOnly = true)));
            Assert.Equal(0, Changes("x", "y", plain, TextSchema(i => i.TriggerUpdate = false)));

            var schema = TextSchema(i => i.TriggerUpdate = false);
            // Tags differ here ({a} against {a, b}), so the row changes; the text difference,
            // though it cannot trigger an update itself, is then listed with tags.
            var both = Compare(schema, new[] { new object[] { 1, "x", new[] { "a" } } }, new[] { new object[] { 1, "y", new[] { "a", "b" } } }, plain);
            Assert.Equal(new[] { "text", "tags" }, Assert.Single(both.Changed).Columns.Select(c => c.ColumnName));
        }

        [Fact]
        public void DuplicateKeysKeepTheFirstRowAndConcurrentAddsAreAllKept()
        {
            var schema = Schema(new DataSchemaItem("id", typeof(int), true, false, false), new DataSchemaItem("name", typeof(string), false, false, true));
            // Two rows share id 1: the store keeps "first", drops "second" and records the key as
            // the string "1".
            var store = Store(schema, new object[] { 1, "first" }, new object[] { 1, "second" }, new object[] { 2, "other" });

            Assert.True(store.HasDuplicates);
            Assert.Equal(new[] { "1" }, store.DuplicateKeys);
            Assert.Equal(new object[] { "first", "other" }, store.Rows.Select(r => r["name"]));

            var concurrent = schema.GetDataTable();
            // 4000 rows added from four threads must all arrive, so Rows.Add must stay consistent
            // under concurrent calls.
            Parallel.For(0, 4000, new ParallelOptions { MaxDegreeOfParallelism = 4 }, i =>
            {
                var row = concurrent.NewRow();
                row["id"] = i;
                concurrent.Rows.Add(row);
            });
            Assert.Equal(4000, concurrent.Rows.Count);

            concurrent.Dispose();
            // After Dispose, Rows.Add returns DataTableStore.ABORT.
            Assert.Equal(DataTableStore.ABORT, concurrent.Rows.Add(concurrent.NewRow()));
        }

        [Fact]
        public void TheKeySetHoldsTheKeyColumnAndValues()
        {
            var schema = Schema(new DataSchemaItem("id", typeof(Guid), true, false, false), new DataSchemaItem("name", typeof(string), false, false, true));
            var ids = new[] { Guid.NewGuid(), Guid.NewGuid() };
            // The second id is given as text, yet KeyValues equals both Guids, so key values are
            // converted to the key column's type.
            var keys = Store(schema, new object[] { ids[0], "a" }, new object[] { ids[1].ToString(), "b" }).AsKeySet(schema);

            Assert.False(keys.IsCompositeKeySet);
            Assert.Equal("id", keys.KeyColumn.ColumnName);
            Assert.Equal(ids.Cast<object>(), (List<object>)keys.KeyValues);

            // Marking name unique as well gives two key columns, which makes the key set
            // composite.
            schema.Map[1].Unique = true;
            Assert.True(Store(schema, new object[] { ids[0], "a" }).AsKeySet(schema).IsCompositeKeySet);
        }

        [Fact]
        public void TheConverterReadsValuesAndRejectsUnreadableText()
        {
            var culture = CultureInfo.InvariantCulture;
            var id = Guid.NewGuid();

            // DBNull and blank text convert to null instead of failing.
            Assert.Null(DataSchemaTypeConverter.ConvertTo(DBNull.Value, typeof(int), culture));
            Assert.Null(DataSchemaTypeConverter.ConvertTo(" ", typeof(int), culture));
            // Text is trimmed before parsing, so " 42 " gives 42.
            Assert.Equal(42, DataSchemaTypeConverter.ConvertTo(" 42 ", typeof(int), culture));
            Assert.Equal(42L, DataSchemaTypeConverter.ConvertTo<long?>(42));
            // A trailing percent sign is dropped: "50%" gives 50, not 0.5.
            Assert.Equal(50m, DataSchemaTypeConverter.ConvertTo("50%", typeof(decimal), culture));
            Assert.Equal(12.5, DataSchemaTypeConverter.ConvertTo(12.5m, typeof(double), culture));
            // Booleans accept words such as Yes and n, and numbers: 1L gives true.
            Assert.Equal(true, DataSchemaTypeConverter.ConvertTo("Yes", typeof(bool), culture));
            Assert.Equal(false, DataSchemaTypeConverter.ConvertTo("n", typeof(bool), culture));
            Assert.Equal(true, DataSchemaTypeConverter.ConvertTo(1L, typeof(bool), culture));
            Assert.Equal(id, DataSchemaTypeConverter.ConvertTo(id.ToString(), typeof(Guid), culture));
            // A Guid converts from its text and from its 16-byte array alike.
            Assert.Equal(id, DataSchemaTypeConverter.ConvertTo(id.ToByteArray(), typeof(Guid), culture));
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), DataSchemaTypeConverter.ConvertTo("2024-05-06 07:08:09", typeof(DateTime), culture));
            // DateTime to Date keeps only the day; Date back to DateTime gives midnight of that
            // day.
            Assert.Equal(new DateTime(2024, 5, 6), ((Date)DataSchemaTypeConverter.ConvertTo(new DateTime(2024, 5, 6, 7, 8, 9), typeof(Date), culture)).Value);
            Assert.Equal(new DateTime(2024, 5, 6), DataSchemaTypeConverter.ConvertTo(new Date(new DateTime(2024, 5, 6)), typeof(DateTime), culture));
            Assert.Equal("7", DataSchemaTypeConverter.ConvertTo(7, typeof(string), culture));
            // String arrays join with commas, an empty array gives null, and "a,b" splits back
            // into two items.
            Assert.Equal("a,b", DataSchemaTypeConverter.ConvertTo<string>(new[] { "a", "b" }));
            Assert.Null(DataSchemaTypeConverter.ConvertTo<string>(new string[0]));
            Assert.Equal(new[] { "a", "b" }, DataSchemaTypeConverter.ConvertTo<string[]>("a,b"));

            // Text that cannot be parsed throws FormatException rather than returning null.
            Assert.Throws<FormatException>(() => DataSchemaTypeConverter.ConvertTo("abc", typeof(int), culture));
            Assert.Throws<FormatException>(() => DataSchemaTypeConverter.ConvertTo("maybe", typeof(bool), culture));
            Assert.Throws<FormatException>(() => DataSchemaTypeConverter.ConvertTo("not a guid", typeof(Guid), culture));
        }

        [Fact]
        public void ASchemaFromADataTableKeepsItsNumericTypes()
        {
            var table = new System.Data.DataTable();
            table.Columns.Add("small", typeof(short));
            table.Columns.Add("tiny", typeof(sbyte));
            table.Columns.Add("span", typeof(TimeSpan));

            // short stays short, sbyte becomes short, and TimeSpan becomes string.
            Assert.Equal(new[] { typeof(short), typeof(short), typeof(string) }, new DataSchema(table).Map.Select(i => i.DataType));
        }

        [Fact]
        public void AnOptionOutsideTheTwoItRunsDoesNotComplete()
        {
            // The source lists one name, "alpha", and the destination lists none.
            var source = new StaticDataReaderProvider("saved.json", new[] { "alpha" });
            var result = new SynchronisationOperation().Execute(new SynchronisationProject
            {
                SourceData = source,
                DestData = new StaticDataReaderProvider("saved.json", new string[0]),
                Map = source.GetDefaultDataSchema(),
                SyncOption = (SynchronisationOption)99
            });

            Assert.False(result.CompletedSuccessfully);
            Assert.Equal(0, result.TotalCount);
        }
    }
}
