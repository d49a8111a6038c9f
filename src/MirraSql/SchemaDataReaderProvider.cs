/*
 * Supplies the schema description of one fixed table as rows of a DataTableStore. GetDataTable
 * appends twelve TABLE_COLUMN rows, then two TABLE_CONSTRAINT rows: a clustered primary key and a
 * unique, non-clustered index. Every row carries the schema set by SetSchemaName and the static
 * TableName, and its keys come from ColumnName, whose types GetDefaultDataSchema declares. Column
 * rows come from the AddColumn overloads, which turn a CLR type and length into a ColumnType name
 * through ToColumnType.
 */
using Belverel.DataSync;
using System;

/// <summary>
/// Synthetic data reader that produces column and key definition rows.
/// </summary>
public sealed partial class SchemaDataReaderProvider : DataReaderProviderBase
{
    /// <summary>
    /// Written into every row; it changes only through SetSchemaName, which must come before
    /// GetDataTable to take effect.
    /// </summary>
    private string _schemaName = "dbo";

    /// <summary>
    /// The table the rows describe: the one VerifyConnections binds the destination reader to.
    /// </summary>
    private static readonly string TableName = StringResolver.ca(-557728311);

    /// <summary>
    /// The first group names the columns of the described table; the second names the keys of each
    /// description row, the same keys GetDefaultDataSchema declares.
    /// </summary>
    internal static class ColumnName
    {
        internal const string RowId = "RowId";
        internal const string ProjectName = "ProjectName";
        internal const string TableName = "TableName";
        internal const string OnInsert = "OnInsert";
        internal const string OnUpdate = "OnUpdate";
        internal const string OnDelete = "OnDelete";
        internal const string OnDuplicate = "OnDuplicate";
        internal const string Revert = "Revert";
        internal const string Exception = "Exception";
        internal const string RowCount = "RowCount";
        internal const string Created = "Created";
        internal const string Modified = "Modified";

        internal const string Schema = "Schema";
        internal const string ObjectType = "ObjectType";
        internal const string Name = "Name";
        internal const string DataType = "DataType";
        internal const string Length = "Length";
        internal const string Precision = "Precision";
        internal const string Scale = "Scale";
        internal const string NotNull = "NotNull";
        internal const string ColumnDefault = "ColumnDefault";
        internal const string IsIdentity = "IsIdentity";
        internal const string IsPrimaryKey = "IsPrimaryKey";
        internal const string IsClustered = "IsClustered";
        internal const string IsUnique = "IsUnique";
        internal const string Include = "Include";
        internal const string Columns = "Columns";
    }

    /// <summary>
    /// ToColumnType produces only Integer, BigInteger, DateTime, VarString and Text, and rows store
    /// the member's name as text, not its number.
    /// </summary>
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

    public override DataTableStore GetDataTable(DataTableStore table)
    {
        // After the type, the arguments are length, allowNull, unique and primaryKey. RowId is the
        // only column passed primaryKey true, so it is also the only clustered column. A length of
        // -1 is passed where the type alone decides the ColumnType.
        table.Rows.Add(AddColumn(table, ColumnName.RowId, typeof(int), -1, false, true, true));
        // The string overload fixes the type to string. A length of 50 falls within 1 to 4000, so
        // it yields VarString.
        table.Rows.Add(AddColumn(table, ColumnName.ProjectName, 50, false, true, false));
        table.Rows.Add(AddColumn(table, ColumnName.TableName, 250, false, true, false));
        table.Rows.Add(AddColumn(table, ColumnName.OnInsert, typeof(int), -1, false, false, false));
        table.Rows.Add(AddColumn(table, ColumnName.OnUpdate, typeof(int), -1, false, false, false));
        table.Rows.Add(AddColumn(table, ColumnName.OnDelete, typeof(int), -1, false, false, false));
        table.Rows.Add(AddColumn(table, ColumnName.OnDuplicate, typeof(int), -1, false, false, false));
        table.Rows.Add(AddColumn(table, ColumnName.Revert, typeof(int), -1, false, false, false));
        // Exception is the only nullable column, and its length of -1 lies outside 1 to 4000, so
        // ToColumnType returns Text.
        table.Rows.Add(AddColumn(table, ColumnName.Exception, -1, true, false, false));
        table.Rows.Add(AddColumn(table, ColumnName.RowCount, typeof(long), -1, false, false, false));
        table.Rows.Add(AddColumn(table, ColumnName.Created, typeof(DateTime), -1, false, false, false));
        table.Rows.Add(AddColumn(table, ColumnName.Modified, typeof(DateTime), -1, false, false, false));

        DataTableStoreRow row1, row2;
        // One MD5 helper serves both constraint names, and each name depends only on its fixed
        // input text, so the same names come out on every call.
        var hash = new HashHelper(HashHelper.HashType.MD5);

        // The name is PK_ followed by the first six characters of the hash string of the RowId
        // column name; Substring throws if that string is shorter than six characters.
        string primaryKeyName = "PK_" + hash.GetHashAsString(ColumnName.RowId).Substring(0, 6);
        // Primary-key row on RowId, clustered.
        row1 = table.NewRow();
        row1[ColumnName.Schema] = GetSchemaName();
        row1[ColumnName.ObjectType] = "TABLE_CONSTRAINT";
        row1[ColumnName.TableName] = TableName;
        row1[ColumnName.Name] = primaryKeyName;
        // Constraint rows have no data type or default, so these are null, with Length, Precision
        // and Scale at 0 and NotNull false.
        row1[ColumnName.DataType] = null;
        row1[ColumnName.Length] = 0;
        row1[ColumnName.Precision] = 0;
        row1[ColumnName.Scale] = 0;
        row1[ColumnName.NotNull] = false;
        row1[ColumnName.ColumnDefault] = null;
        row1[ColumnName.IsIdentity] = false;
        row1[ColumnName.IsPrimaryKey] = true;
        row1[ColumnName.IsClustered] = true;
        row1[ColumnName.IsUnique] = true;
        row1[ColumnName.Include] = null;
        // Columns holds an array, matching the string[] type declared for it in the default
        // schema.
        row1[ColumnName.Columns] = new[] { ColumnName.RowId };
        table.Rows.Add(row1);

        // The hash input here is fixed text naming the two index columns, ProjectName then Title,
        // in the same order as Columns below.
        string indexName = "IX_" + hash.GetHashAsString("ProjectNameTitle").Substring(0, 6);
        // Index row on ProjectName and TableName; unlike the primary key it is neither the primary
        // key nor clustered.
        row2 = table.NewRow();
        row2[ColumnName.Schema] = GetSchemaName();
        row2[ColumnName.ObjectType] = "TABLE_CONSTRAINT";
        row2[ColumnName.TableName] = TableName;
        row2[ColumnName.Name] = indexName;
        row2[ColumnName.DataType] = null;
        row2[ColumnName.Length] = 0;
        row2[ColumnName.Precision] = 0;
        row2[ColumnName.Scale] = 0;
        row2[ColumnName.NotNull] = false;
        row2[ColumnName.ColumnDefault] = null;
        row2[ColumnName.IsIdentity] = false;
        row2[ColumnName.IsPrimaryKey] = false;
        row2[ColumnName.IsClustered] = false;
        // The index is unique but not clustered, which leaves the primary key as the table's only
        // clustered object.
        row2[ColumnName.IsUnique] = true;
        row2[ColumnName.Include] = null;
        row2[ColumnName.Columns] = new[] { ColumnName.ProjectName, ColumnName.TableName };
        table.Rows.Add(row2);

        return table;
    }

    /// <summary>
    /// Sets the schema the rows describe.
    /// </summary>
    public void SetSchemaName(string profile) => _schemaName = profile;

    string GetSchemaName() => _schemaName;

    /// <summary>
    /// Overload for string columns; it forwards with typeof(string), so ToColumnType decides
    /// between VarString and Text by length alone.
    /// </summary>
    DataTableStoreRow AddColumn(DataTableStore table, string name, int length, bool allowNull, bool unique, bool primaryKey)
        => AddColumn(table, name, typeof(string), length, allowNull, unique, primaryKey);

    /// <summary>
    /// A column row of the table; a primary key column is also clustered.
    /// </summary>
    DataTableStoreRow AddColumn(DataTableStore table, string name, Type type, int length, bool allowNull, bool unique, bool primaryKey)
    {
        var row = table.NewRow();
        row[ColumnName.Schema] = GetSchemaName();
        row[ColumnName.ObjectType] = "TABLE_COLUMN";
        row[ColumnName.TableName] = TableName;
        row[ColumnName.Name] = name;
        // DataType holds the enum member's name as text, for example "Integer" for an int column.
        row[ColumnName.DataType] = ToColumnType(type, length).ToString();
        row[ColumnName.Length] = length;
        row[ColumnName.Precision] = 0;
        row[ColumnName.Scale] = 0;
        // NotNull inverts the allowNull argument, so only Exception, passed true, gets false.
        row[ColumnName.NotNull] = !allowNull;
        // Column rows store the text "None" as their default, while constraint rows store null.
        row[ColumnName.ColumnDefault] = "None";
        row[ColumnName.IsIdentity] = false;
        row[ColumnName.IsPrimaryKey] = primaryKey;
        // Clustered always follows primaryKey for column rows.
        row[ColumnName.IsClustered] = primaryKey;
        row[ColumnName.IsUnique] = unique;
        row[ColumnName.Include] = null;
        // Only constraint rows fill Columns; column rows leave it null.
        row[ColumnName.Columns] = null;
        return row;
    }

    static ColumnType ToColumnType(Type type, int length)
    {
        if (type == typeof(int)) return ColumnType.Integer;
        if (type == typeof(long)) return ColumnType.BigInteger;
        if (type == typeof(DateTime)) return ColumnType.DateTime;
        // Lengths from 1 to 4000 give VarString, while -1, 0 or above 4000 give Text. Types not
        // listed, such as bool, also reach this line and are classed by length, so a bool with
        // length -1 would become Text.
        return length > 0 && length <= 4000 ? ColumnType.VarString : ColumnType.Text;
    }

    /// <summary>
    /// The order and types here must match the keys written by GetDataTable; Schema is the only entry
    /// whose fifth flag is false.
    /// </summary>
    public override DataSchema GetDefaultDataSchema()
    {
        var schema = new DataSchema();
        schema.Map.Add(new DataSchemaItem(ColumnName.Schema, typeof(string), true, false, false, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.ObjectType, typeof(string), true, false, true, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.TableName, typeof(string), true, false, true, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.Name, typeof(string), true, false, true, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.DataType, typeof(string), false, false, true, -1));
        // Length, Precision and Scale are declared int to match the int values both row kinds
        // write, and NotNull and the Is flags are declared bool.
        schema.Map.Add(new DataSchemaItem(ColumnName.Length, typeof(int), false, false, true, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.Precision, typeof(int), false, false, true, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.Scale, typeof(int), false, false, true, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.NotNull, typeof(bool), false, false, true, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.ColumnDefault, typeof(string), false, false, true, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.IsIdentity, typeof(bool), false, false, true, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.IsPrimaryKey, typeof(bool), false, false, true, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.IsClustered, typeof(bool), false, false, true, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.IsUnique, typeof(bool), false, false, true, -1));
        // Include and Columns are declared string[]; rows store either null or a string array in
        // them.
        schema.Map.Add(new DataSchemaItem(ColumnName.Include, typeof(string[]), false, false, true, -1));
        schema.Map.Add(new DataSchemaItem(ColumnName.Columns, typeof(string[]), false, false, true, -1));
        return schema;
    }
}
