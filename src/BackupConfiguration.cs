using System;
using System.Data.SqlClient;
using Newtonsoft.Json;

namespace PELDEBEX.ServerCluster.Personal.Backup
{
    /// <summary>
    /// Backup settings: how the backup runs, where the archives go and which SQL Server database is
    /// backed up.
    /// </summary>
    [Serializable]
    public class BackupConfiguration
    {
        public bool ForceFullBackup { get; set; }

        public int MaximumDifferential { get; set; }

        /// <summary>
        /// True until a SQL Server connection is found in the product config.
        /// </summary>
        public bool IsLocalDB { get; set; } = true;

        public string Server { get; set; }

        public string DatabaseName { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string TargetDir { get; set; }

        [JsonIgnore]
        public string ConnectionString => new SqlConnectionStringBuilder
        {
            DataSource = Server ?? string.Empty,
            InitialCatalog = DatabaseName ?? string.Empty,
            UserID = Username ?? string.Empty,
            Password = Password ?? string.Empty
        }.ConnectionString;

        /// <summary>
        /// Remote when the server does not name this machine, as in SqlConnectionStringBackup.
        /// </summary>
        [JsonIgnore]
        public bool IsRemoteSqlServer => Server != null && Server.IndexOf(Constants.SQL_SERVER_NAME, StringComparison.OrdinalIgnoreCase) == -1;
    }
}
