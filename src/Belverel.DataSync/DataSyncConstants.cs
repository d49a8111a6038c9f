namespace Belverel.DataSync
{
    public sealed class DataSyncConstants
    {
        public const string REGISTRY_PATH = "DATASYNCREGISTRYPATH";
        public const string SCHEMACACHE_PATH = "DATASYNCSCHEMACACHEPATH";
        public const string CONNECTOR_PATH = "DATASYNCCONNECTORPATH";
        /// <summary>
        /// The settings folder's name, relative so it is resolved under the common, roaming or
        /// local application data folder that it is combined with.
        /// </summary>
        public static string SETTINGS_PATH => ".Dataportability";
    }
}
