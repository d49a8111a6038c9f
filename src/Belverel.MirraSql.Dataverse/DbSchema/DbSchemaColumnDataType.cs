/*
 * Lists column type categories; ToSqlType picks one for each Dataverse column's schema row.
 */
namespace Belverel.MirraSql.Dataverse.DbSchema
{

    internal enum DbSchemaColumnDataType
    {
        TinyInt,
        Integer,
        BigInteger,
        Double,
        Decimal,
        Boolean,
        DateTime,
        VarString,
        Text,
        UniqueIdentifier,
        Blob,
        Timestamp
    }
}
