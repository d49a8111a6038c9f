using Belverel.DataSync;
using System;

/// <summary>
/// Synthetic data reader that produces column and key definition rows.
/// </summary>
public sealed partial class SchemaDataReaderProvider : DataReaderProviderBase
{
    private string _source = "dbo";

    internal static class ColumnName
    {
        internal const string RowId = "RowId";
        internal const string ProjectName = "ProjectName";
        internal const string Title = "Title";
        internal const string OnInsert = "OnInsert";
        internal const string OnUpdate = "OnUpdate";
        internal const string OnDelete = "OnDelete";
        internal const string OnDuplicate = "OnDuplicate";
        internal const string Revert = "Revert";
        internal const string Exception = "Exception";
        internal const string RowCount = "RowCount";
        internal const string Created = "Created";
        internal const string Modified = "Modified";

        internal const string Id = "Id";
        internal const string ObjectType = "ObjectType";
        internal const string PresetKey = "PresetKey";
        internal const string LookupType = "LookupType";
        internal const string Length = "Length";
        internal const string Precision = "Precision";
        internal const string Scale = "Scale";
        internal const string Skip = "Skip";
        internal const string DefaultValue = "DefaultValue";
        internal const string HasChanges = "HasChanges";
        internal const string Tracked = "Tracked";
        internal const string AllowUpdate = "AllowUpdate";
        internal const string System = "System";
        internal const string SchemaText = "SchemaText";
        internal const string KeyFields = "KeyFields";
    }

    enum ColumnType
    {
        TinyInt = 0,
        Integer = 1,
        BigInteger = 2,
        Double = 3,
        Decimal = 4,
        Boolean = 5,
        DateTime = 6,
        VarString = 7,
        Text = 8,
        UniqueIdentifier = 9,
        Blob = 10,
        Timestamp = 11
    }

    public SchemaDataReaderProvider()
    {
    }

    /// <summary>
    /// Adds the twelve column rows first, then one primary-key row and one index row, all into the
    /// table passed in, which is returned.
    /// </summary>
    public override DataTableStore GetDataTable(DataTableStore table)
    {
        table.Rows.Add(AddColumn(table, ColumnName.RowId, typeof(int), -1, false, true, true));
        // These overloads take no type argument, so the column type is set by the AddColumn
        // overload, with the number as the length (-1 for the Exception column).
        table.Rows.Add(AddColumn(table, ColumnName.ProjectName, 50, false, true, false));
        table.Rows.Add(AddColumn(table, ColumnName.Title, 250, false, true, false));
        table.Rows.Add(AddColumn(table, ColumnName.OnInsert, typeof(int), -1, false, false, false));
        table.Rows.Add(AddColumn(table, ColumnName.OnUpdate, typeof(int), -1, false, false, false));
        table.Rows.Add(AddColumn(table, ColumnName.OnDelete, typeof(int), -1, false, false, false));
        table.Rows.Add(AddColumn(table, ColumnName.OnDuplicate, typeof(int), -1, false, false, false));
        table.Rows.Add(AddColumn(table, ColumnName.Revert, typeof(int), -1, false, false, false));
        table.Rows.Add(AddColumn(table, ColumnName.Exception, -1, true, false, false));
        table.Rows.Add(AddColumn(table, ColumnName.RowCount, typeof(long), -1, false, false, false));
        table.Rows.Add(AddColumn(table, ColumnName.Created, typeof(DateTime), -1, false, false, false));
        table.Rows.Add(AddColumn(table, ColumnName.Modified, typeof(DateTime), -1, false, false, false));

        DataTableStoreRow row1, row2;
        var hash = new HashHelper(HashHelper.HashType.MD5);

        // Key names come from the first six characters of a hash of the key's column text, so they
        // are the same on every run and on every server.
        string primaryKeyName = "PK_" + hash.GetHashAsString(ColumnName.RowId).Substring(0, 6);
        // Primary-key row on RowId, tracked and updatable.
        row1 = table.NewRow();
        row1[ColumnName.Id] = GetRowId();
        row1[ColumnName.ObjectType] = "RowCount";
        row1[ColumnName.Title] = "Row Count";
        row1[ColumnName.PresetKey] = primaryKeyName;
        row1[ColumnName.LookupType] = null;
        row1[ColumnName.Length] = 0;
        row1[ColumnName.Precision] = 0;
        row1[ColumnName.Scale] = 0;
        row1[ColumnName.Skip] = false;
        row1[ColumnName.DefaultValue] = null;
        row1[ColumnName.HasChanges] = false;
        row1[ColumnName.Tracked] = true;
        row1[ColumnName.AllowUpdate] = true;
        row1[ColumnName.System] = true;
        row1[ColumnName.SchemaText] = null;
        // KeyFields holds an array, matching the string[] type declared for it in the default
        // schema.
        row1[ColumnName.KeyFields] = new[] { ColumnName.RowId };
        table.Rows.Add(row1);

        // The hash input here is the two index columns joined, ProjectName then Title, in the same
        // order as KeyFields below.
        string indexName = "IX_" + hash.GetHashAsString("ProjectNameTitle").Substring(0, 6);
        // Index row on ProjectName and Title; unlike the primary key it is neither tracked nor
        // updatable.
        row2 = table.NewRow();
        row2[ColumnName.Id] = GetRowId();
        row2[ColumnName.ObjectType] = "RowCount";
        row2[ColumnName.Title] = "Row Count";
        row2[ColumnName.PresetKey] = indexName;
        row2[ColumnName.LookupType] = null;
        row2[ColumnName.Length] = 0;
        row2[ColumnName.Precision] = 0;
        row2[ColumnName.Scale] = 0;
        row2[ColumnName.Skip] = false;
        row2[ColumnName.DefaultValue] = null;
        row2[ColumnName.HasChanges] = false;
        row2[ColumnName.Tracked] = false;
        row2[ColumnName.AllowUpdate] = false;
        row2[ColumnName.System] = true;
        row2[ColumnName.SchemaText] = null;
        row2[ColumnName.KeyFields] = new[] { ColumnName.ProjectName, ColumnName.Title };
        table.Rows.Add(row2);

        return table;
    }

    /// <summary>
    /// The order and types here must match the keys written by GetDataTable; Id is the only entry
    /// whose fifth flag is false.
    /// </summary>
    public override DataSchema GetDefaultDataSchema()
    {
        var schema = new DataSchema();
        schema.Map.Add(new DataSchemaItem(ColumnName.Id, typeof(string), true, false, false, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.ObjectType, typeof(string), true, false, true, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.Title, typeof(string), true, false, true, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.PresetKey, typeof(string), true, false, true, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.LookupType, typeof(string), false, false, true, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.Length, typeof(int), false, false, true, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.Precision, typeof(int), false, false, true, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.Scale, typeof(int), false, false, true, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.Skip, typeof(bool), false, false, true, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.DefaultValue, typeof(string), false, false, true, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.HasChanges, typeof(bool), false, false, true, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.Tracked, typeof(bool), false, false, true, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.AllowUpdate, typeof(bool), false, false, true, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.System, typeof(bool), false, false, true, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.SchemaText, typeof(string[]), false, false, true, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.KeyFields, typeof(string[]), false, false, true, -1));
        return schema;
    }
}
