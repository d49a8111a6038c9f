using Belverel.DataSync;
using System;

/// <summary>
/// Synthetic data reader that produces column and key definition rows.
/// </summary>
public sealed partial class SchemaDataReaderProvider : DataReaderProviderBase
{
    private string _source = "dbo";

    /// <summary>
    /// The table the rows describe: the one VerifyConnections binds the destination reader to.
    /// </summary>
    private static readonly string TableName = StringResolver.ca(-557728311);

    internal static class ColumnName
    {
        internal const string RowId = "RowId";
        internal const string ProjectName = "ProjectName";
        internal const string Title = "TableName";
        internal const string OnInsert = "OnInsert";
        internal const string OnUpdate = "OnUpdate";
        internal const string OnDelete = "OnDelete";
        internal const string OnDuplicate = "OnDuplicate";
        internal const string Revert = "Revert";
        internal const string Exception = "Exception";
        internal const string RowCount = "RowCount";
        internal const string Created = "Created";
        internal const string Modified = "Modified";

        internal const string Id = "Schema";
        internal const string ObjectType = "ObjectType";
        internal const string PresetKey = "Name";
        internal const string LookupType = "DataType";
        internal const string Length = "Length";
        internal const string Precision = "Precision";
        internal const string Scale = "Scale";
        internal const string Skip = "NotNull";
        internal const string DefaultValue = "ColumnDefault";
        internal const string HasChanges = "IsIdentity";
        internal const string Tracked = "IsPrimaryKey";
        internal const string AllowUpdate = "IsClustered";
        internal const string System = "IsUnique";
        internal const string SchemaText = "Include";
        internal const string KeyFields = "Columns";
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
        row1[ColumnName.ObjectType] = "TABLE_CONSTRAINT";
        row1[ColumnName.Title] = TableName;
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
        row2[ColumnName.ObjectType] = "TABLE_CONSTRAINT";
        row2[ColumnName.Title] = TableName;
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
    /// Sets the schema the rows describe.
    /// </summary>
    public void SetSchemaName(string profile) => _source = profile;

    string GetRowId() => _source;

    DataTableStoreRow AddColumn(DataTableStore table, string name, int length, bool allowNull, bool unique, bool primaryKey)
        => AddColumn(table, name, typeof(string), length, allowNull, unique, primaryKey);

    /// <summary>
    /// A column row of the table; a primary key column is also clustered.
    /// </summary>
    DataTableStoreRow AddColumn(DataTableStore table, string name, Type type, int length, bool allowNull, bool unique, bool primaryKey)
    {
        var row = table.NewRow();
        row[ColumnName.Id] = GetRowId();
        row[ColumnName.ObjectType] = "TABLE_COLUMN";
        row[ColumnName.Title] = TableName;
        row[ColumnName.PresetKey] = name;
        row[ColumnName.LookupType] = ToColumnType(type, length).ToString();
        row[ColumnName.Length] = length;
        row[ColumnName.Precision] = 0;
        row[ColumnName.Scale] = 0;
        row[ColumnName.Skip] = !allowNull;
        row[ColumnName.DefaultValue] = "None";
        row[ColumnName.HasChanges] = false;
        row[ColumnName.Tracked] = primaryKey;
        row[ColumnName.AllowUpdate] = primaryKey;
        row[ColumnName.System] = unique;
        row[ColumnName.SchemaText] = null;
        row[ColumnName.KeyFields] = null;
        return row;
    }

    static ColumnType ToColumnType(Type type, int length)
    {
        if (type == typeof(int)) return ColumnType.Integer;
        if (type == typeof(long)) return ColumnType.BigInteger;
        if (type == typeof(DateTime)) return ColumnType.DateTime;
        return length > 0 && length <= 4000 ? ColumnType.VarString : ColumnType.Text;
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
