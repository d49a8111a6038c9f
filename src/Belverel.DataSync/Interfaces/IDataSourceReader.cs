namespace Belverel.DataSync.Interfaces
{
    /// <summary>
    /// One side of a synchronisation: reads rows into a store and hands out the writer for that side.
    /// </summary>
    public interface IDataSourceReader
    {
        bool EnableAdd { get; set; }

        bool EnableUpdate { get; set; }

        bool EnableDelete { get; set; }

        bool HasIncrementalSupport { get; }

        DataSchemaSide Side { get; set; }

        IDataSourceLog Log { get; set; }

        DataTableStore GetDataTable();

        DataTableStore GetDataTable(DataTableStore dt);

        DataTableStore GetDataTable(DataTableStore dt, DataTableKeySet keyset);

        void Initialize(DataSchema map, DataSchemaSide side);

        IDataSourceWriter GetWriter();
    }
}
