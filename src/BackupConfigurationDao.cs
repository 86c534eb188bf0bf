/*
 * Builds the backup settings by combining SQL Server connection details from the service
 * configuration with a JSON backup configuration file, and writes that file back. Get first fills
 * defaults and connection fields. If the file can be read, Get keeps the file's settings but
 * overwrites its server, database, user and local-database fields with the values just derived.
 * Save writes whatever object it receives, and TestConnectoin calls Get again on every call and
 * tries to open the resulting ConnectionString.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.Logging;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Json;

namespace PELDEBEX.ServerCluster.Personal.Backup
{
    public class BackupConfigurationDao : IBackupConfigurationDao
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        private readonly string _backupConfigurationFile;
        private readonly IInfoFloServiceConfig _infoFloServiceConfig;


        public BackupConfigurationDao(
            IInfoFloServiceConfig infoFloServiceConfig, string backupConfigurationFile)
        {
            _infoFloServiceConfig = infoFloServiceConfig;
            _backupConfigurationFile = backupConfigurationFile;
        }


        public BackupConfiguration Get()
        {
            // This object is the result when the file is missing or cannot be parsed, so
            // ForceFullBackup true and MaximumDifferential 6 apply only then; a file that loads
            // keeps its own values.
            var retVal = new BackupConfiguration();
            // default values
            retVal.ForceFullBackup = true;
            retVal.MaximumDifferential = 6;

            var sqlConnectionString = _infoFloServiceConfig.GetSqlServerConnectionString();
            if (!string.IsNullOrEmpty(sqlConnectionString))
            {
                SqlConnectionStringBuilder connectionBuilder = new SqlConnectionStringBuilder(sqlConnectionString);
                    retVal.IsLocalDB = false;
                    retVal.Server = connectionBuilder.DataSource;
                retVal.DatabaseName = connectionBuilder.InitialCatalog;
                // Username is always sa, but the password is copied only when the configured
                // connection itself logs in as sa; otherwise Password stays unset here.
                retVal.Username = "sa";
                if (StringUtils.EqualsInvariant(connectionBuilder.UserID, "sa"))
                {
                    retVal.Password = connectionBuilder.Password;
                }
            }

            if (File.Exists(_backupConfigurationFile))
            {
                try
                {
                    var backupConfiguration = JsonUtils.FromJsonFile<BackupConfiguration>(_backupConfigurationFile);

                    // reset old values
                    backupConfiguration.IsLocalDB = retVal.IsLocalDB;
                    backupConfiguration.Server = retVal.Server;
                    backupConfiguration.Username = retVal.Username;
                    // An empty derived password keeps the one stored in the file, so a saved sa
                    // password survives when the connection uses another login.
                    if (!string.IsNullOrWhiteSpace(retVal.Password))
                    {
                        backupConfiguration.Password = retVal.Password;
                    }
                    backupConfiguration.DatabaseName = retVal.DatabaseName;
                    return backupConfiguration;
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Invalid Json format is being overrode.");
                }
            }

            return retVal;
        }

        public void Save(BackupConfiguration backupConfiguration)
        {
            JsonUtils.ToJsonFile(backupConfiguration, _backupConfigurationFile);
        }

        public bool TestConnectoin()
        {
            // Get and the SqlConnection constructor run before the try, so failures there
            // propagate; only errors from Open are logged and turned into false.
            using (SqlConnection sqlConnection = new SqlConnection(Get().ConnectionString))
            {
                try
                {
                    sqlConnection.Open();
                    sqlConnection.Close();
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Failed connecting to database");
                    return false;
                }
            }
        }
    }
}
