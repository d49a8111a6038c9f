namespace Belverel.DataSync
{
    public enum DataSchemaSide
    {
        DataSourceA,
        DataSourceB
    }

    /// <summary>
    /// What a store does with a row whose key it already holds.
    /// </summary>
    public enum DuplicateKeyMode
    {
        IncludeFirst
    }

    /// <summary>
    /// When a compared column counts as changed.
    /// </summary>
    public enum DataSchemaCompareMode
    {
        TargetNotEqual
    }

    public enum SynchronisationOption
    {
        SyncAtoB,
        SyncAtoBIncremental,
        Default = SyncAtoB,
        Incremental = SyncAtoBIncremental
    }
}
