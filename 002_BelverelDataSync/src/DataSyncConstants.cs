using System;

namespace Belverel.DataSync
{
    public sealed class DataSyncConstants
    {
        public const string REGISTRY_PATH = "DATASYNCREGISTRYPATH";
        public const string SCHEMACACHE_PATH = "DATASYNCSCHEMACACHEPATH";
        public const string CONNECTOR_PATH = "DATASYNCCONNECTORPATH";
        /// <summary>
        /// Resolved under the current user's ApplicationData folder each time it is read.
        /// </summary>
        public static string SETTINGS_PATH => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".Dataportability\\Settings.json");
    }
}
