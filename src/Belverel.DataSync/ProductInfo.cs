/*
 * Resolves the folders the sync library uses and creates each one when it is missing, so callers
 * can use a returned path at once. Shared settings live under the machine-wide common application
 * data folder, falling back to the roaming per-user application data folder when creating it is
 * denied; per-user settings sit under local application data. The schema cache, connector and
 * connection registry folders can each be redirected by an environment variable and otherwise sit
 * under the shared settings folder. Each getter recomputes its path and checks the file system on
 * every read; nothing is cached.
 */
using System;
using System.Globalization;
using System.IO;
using Belverel.DataSync.Engine;

namespace Belverel.DataSync
{
    public static class ProductInfo
    {
        /// <summary>
        /// The Application Directory
        /// </summary>
        public static string ApplicationDirectory
        {
            // The folder holding this assembly's file, found through its Location rather than the
            // process working directory.
            get { return Path.GetDirectoryName(typeof(ProductInfo).Assembly.Location); }
        }

        public static string CommonApplicationDirectory
        {
            get
            {
                var settingsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DataSyncConstants.SETTINGS_PATH);

                try
                {
                    if (!Directory.Exists(settingsDir))
                    {
                        Directory.CreateDirectory(settingsDir);
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Only UnauthorizedAccessException triggers this fallback; creating the
                    // roaming folder is not guarded, so a failure there propagates to the caller.
                    settingsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DataSyncConstants.SETTINGS_PATH);

                    if (!Directory.Exists(settingsDir))
                    {
                        Directory.CreateDirectory(settingsDir);
                    }
                }

                return settingsDir;
            }
        }

        public static string UserApplicationDirectory
        {
            get
            {
                var settingsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DataSyncConstants.SETTINGS_PATH);

                if (!Directory.Exists(settingsDir))
                {
                    Directory.CreateDirectory(settingsDir);
                }

                return settingsDir;
            }
        }

        /// <summary>
        /// EncryptionKeysFolder
        /// </summary>
        public static string EncryptionKeysFolder
        {
            get
            {
                // Built on CommonApplicationDirectory, so it inherits that property's fallback to
                // the roaming per-user folder.
                var keyFolder = Path.Combine(CommonApplicationDirectory, "EncryptionKeys");

                if (!Directory.Exists(keyFolder))
                {
                    Directory.CreateDirectory(keyFolder);
                }

                return keyFolder;
            }
        }

        /// <summary>
        /// UserEncryptionKeysFolder
        /// </summary>
        public static string UserEncryptionKeysFolder
        {
            get
            {
                // Per-user counterpart under local application data, with no fallback path.
                var keyFolder = Path.Combine(UserApplicationDirectory, "EncryptionKeys");

                if (!Directory.Exists(keyFolder))
                {
                    Directory.CreateDirectory(keyFolder);
                }

                return keyFolder;
            }
        }

        public static string SchemaCachePath
        {
            get
            {
                var temp = Environment.GetEnvironmentVariable(DataSyncConstants.SCHEMACACHE_PATH);

                // An empty variable counts as unset, so the folder falls back to SchemaCache under
                // the shared settings folder; a path taken from the variable is also created if
                // missing.
                if (string.IsNullOrEmpty(temp))
                {
                    temp = Path.Combine(CommonApplicationDirectory, "SchemaCache");
                }

                if (!Directory.Exists(temp))
                {
                    Directory.CreateDirectory(temp);
                }

                return temp;
            }
        }

        public static string CachePath
        {
            get
            {
                // TMP is checked first; when it is empty, Utility.GetTempPath tries TEMP, then TMP
                // again, then the system temp path.
                var temp = Environment.GetEnvironmentVariable("TMP");

                if (string.IsNullOrEmpty(temp))
                {
                    temp = Utility.GetTempPath();
                }

                if (!Directory.Exists(temp))
                {
                    Directory.CreateDirectory(temp);
                }

                return temp;
            }
        }

        public static string ConnectorPath
        {
            get
            {
                var temp = Environment.GetEnvironmentVariable(DataSyncConstants.CONNECTOR_PATH);

                if (string.IsNullOrEmpty(temp))
                {
                    temp = Path.Combine(CommonApplicationDirectory, "Connectors");
                }

                if (!Directory.Exists(temp))
                {
                    Directory.CreateDirectory(temp);
                }

                return temp;
            }
        }

        public static string VersionString
        {
            get
            {
                return typeof(ProductInfo).Assembly.GetName().Version.ToString(3);
            }
        }

        public static string ConnectionRegistryPath
        {
            get
            {
                var temp = Environment.GetEnvironmentVariable("DATASYNCCONNECTIONREGISTRYPATH");

                if (string.IsNullOrEmpty(temp))
                {
                    temp = Path.Combine(CommonApplicationDirectory, "ConnectionRegistry");
                }

                if (!Directory.Exists(temp))
                {
                    Directory.CreateDirectory(temp);
                }

                return temp;
            }
        }

        public static DateTime RELEASE_DAY = DateTime.ParseExact("10-09-2020", "dd-MM-yyyy", CultureInfo.InvariantCulture);
        public static int[] BlackList = new int[0];
    }
}
