using System;
using System.Data.SqlClient;
using Newtonsoft.Json;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Personal.Backup
{
    /// <summary>
    /// The SQL Server that a restore loads the database into; the password is kept encrypted.
    /// </summary>
    [Serializable]
    public class RestoreConfiguration
    {
        public string Server { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        [JsonIgnore]
        public string ConnectionString => new SqlConnectionStringBuilder
        {
            DataSource = Server ?? string.Empty,
            UserID = Username ?? string.Empty,
            Password = Encryption.DecryptRegistry(Password) ?? string.Empty
        }.ConnectionString;
    }
}
