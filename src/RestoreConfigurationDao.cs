/*
 * Loads and saves restore settings as JSON, falling back to values derived from the service's SQL
 * Server connection string.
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
    public class RestoreConfigurationDao : IRestoreConfigurationDao
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        private readonly string _restoreConfigurationFile;
        private readonly IInfoFloServiceConfig _infoFloServiceConfig;


        public RestoreConfigurationDao(
            IInfoFloServiceConfig infoFloServiceConfig, string restoreConfigurationFile)
        {
            _infoFloServiceConfig = infoFloServiceConfig;
            _restoreConfigurationFile = restoreConfigurationFile;
        }


        public RestoreConfiguration Get()
        {
            // Without a SQL Server connection string, these server and user values are the result,
            // with no password.
            var retVal = new RestoreConfiguration { Server = ".\\InfoFLO_DB", Username = "sa"};
            var sqlConnectionString = _infoFloServiceConfig.GetSqlServerConnectionString();
            if (!string.IsNullOrEmpty(sqlConnectionString))
            {
                var connectionBuilder = new SqlConnectionStringBuilder(sqlConnectionString);
                retVal.Server = connectionBuilder.DataSource;
                retVal.Username = "sa";
                if (StringUtils.EqualsInvariant(connectionBuilder.UserID, "sa"))
                {
                    // Unlike the backup settings, the sa password here is put in the result only
                    // after Encryption.EncryptRegistry is applied to it.
                    retVal.Password = Encryption.EncryptRegistry(connectionBuilder.Password);
                }
            }

            if (File.Exists(_restoreConfigurationFile))
            {
                try
                {
                    // A readable file is returned as it is, so the connection-derived values above
                    // only matter when the file is absent or fails to parse.
                    return JsonUtils.FromJsonFile<RestoreConfiguration>(_restoreConfigurationFile);
                }
                catch (Exception ex)
                {
                    // A parse failure is logged and the derived values are returned; the broken
                    // file stays on disk until Save overwrites it.
                    Logger.LogError(ex, "Unable to load restore config from json files");
                }
            }

            return retVal;
        }

        public void Save(RestoreConfiguration restoreConfiguration)
        {
            JsonUtils.ToJsonFile(restoreConfiguration, _restoreConfigurationFile);
        }
    }
}
