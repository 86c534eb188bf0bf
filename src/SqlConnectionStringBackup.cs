/*
 * Saves and restores the SQL Server connection string held in the service configuration, and works
 * out the string the backup code should use. Backup copies the configured string into a file.
 * Restore reads that file back, or a default string if it is missing. When the target server is
 * remote, Restore first connects to master with the restore configuration's credentials to realign
 * the login, its password and the database, then writes the string back. GetConnectionString
 * substitutes a LocalDB attach string when the configured server is local or unset, using
 * IsRemoteSqlServer to decide.
 */
using System.Data.SqlClient;
using System.IO;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Personal.Backup
{
    public class SqlConnectionStringBackup : ISqlConnectionStringBackup
    {
        #region Private member

        /// <summary>
        /// Supplies the server, user and encrypted password that Restore uses to reach master on a
        /// remote target.
        /// </summary>
        private readonly IRestoreConfigurationDao restoreConfigurationDao;
        private readonly IInfoFloServiceConfig infoFloServiceConfig;

        #endregion

        #region Constructor

        public SqlConnectionStringBackup(IInfoFloServiceConfig infoFloServiceConfig, IRestoreConfigurationDao restoreConfigurationDao)
        {
            this.infoFloServiceConfig = infoFloServiceConfig;
            this.restoreConfigurationDao = restoreConfigurationDao;
        }

        #endregion

        #region Public methodes

        /// <summary>
        /// 備份Sql connection string
        /// </summary>
        public string Backup()
        {
            // The file name is fixed and resolved against the process's current directory, so
            // Restore only finds it if the caller passes this returned path.
            string file = Path.Combine(System.Environment.CurrentDirectory, Constants.SQL_CONNECTION_STRING_FILE_NAME);
            string connectionString = infoFloServiceConfig.GetSqlServerConnectionString();
            // A null or empty configured string writes nothing, yet the path is still returned; if
            // no file exists there, Restore falls back to its default string.
            if (!string.IsNullOrEmpty(connectionString))
            {
                File.WriteAllText(file, connectionString);
            }
            return file;
        }

        /// <summary>
        /// 還原Sql connection string
        /// </summary>
        /// <param name="sqlConnectionStringBackupFile"></param>
        public void Restore(string sqlConnectionStringBackupFile)
        {
            string connectionString;
            if (File.Exists(sqlConnectionStringBackupFile))
            {
                connectionString = File.ReadAllText(sqlConnectionStringBackupFile);
            }
            else
            {
                // 預設值
                connectionString = "Data Source=.\\SQLEXPRESS;Initial Catalog=InfoFloServer;Integrated Security=True";
            }

            // Parsing happens here, so a malformed string throws before anything is written; the
            // builder's ToString is what gets stored at the end.
            SqlConnectionStringBuilder connectionBuilder = new SqlConnectionStringBuilder(connectionString);
            // Only a remote target needs the login and database realigned; a local one is stored
            // as parsed.
            if (IsRemoteSqlServer(connectionBuilder))
            {
                // The master connection uses the restore configuration's server and credentials,
                // not those in the restored string, whose password may not yet be valid on the
                // target.
                RestoreConfiguration config = this.restoreConfigurationDao.Get();
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder
                {
                    InitialCatalog = "master",
                    DataSource = config.Server,
                    UserID = config.Username,
                    Password = Encryption.DecryptRegistry(config.Password)
                };

                // 需要先改member登入帳密為目標IT登入的
                using (SqlConnection conn = new SqlConnection(builder.ConnectionString))
                {
                    string loginName = connectionBuilder.UserID;
                    // A non-sa login is remapped to its database user and given the password from
                    // the restored string; sa is not touched on the server.
                    if (!loginName.EqualsInvariant("sa"))
                    {
                        string loginPassword = connectionBuilder.Password;
                        string databaseName = connectionBuilder.InitialCatalog;

                        // The three batches run as one command on the master connection, so each
                        // must stay self-contained; the user is remapped in its own database, and
                        // the repair needs that database in single-user mode. The login and
                        // password are quoted as string literals and the login and database as
                        // bracketed identifiers, with embedded quotes or brackets doubled.
                        string sqlCommand = string.Format(
                          "USE {3} EXEC sp_change_users_login 'UPDATE_ONE', {0}, {0}" +
                          "ALTER LOGIN {1} with PASSWORD = {2}" +
                          "USE {3} ALTER DATABASE {3} SET SINGLE_USER WITH ROLLBACK IMMEDIATE DBCC CHECKDB ({4}, REPAIR_ALLOW_DATA_LOSS) " +
                          "ALTER DATABASE {3} SET MULTI_USER DBCC CLEANTABLE ({4},'INLSSessionSchedule',0)",
                          QuoteString(loginName), QuoteIdentifier(loginName), QuoteString(loginPassword),
                          QuoteIdentifier(databaseName), QuoteString(databaseName));

                        // 建立Command 物件並指定SQL命令與連線物件
                        using (SqlCommand sqlcmd = conn.CreateCommand())
                        {
                            conn.Open();
                            sqlcmd.CommandText = sqlCommand;
                            sqlcmd.ExecuteNonQuery();

                            // 關閉連線
                            conn.Close();
                        }
                    }
                    else if (connectionBuilder.UserID.EqualsInvariant(builder.UserID))
                    {
                        // case login name = sa
                        // sa帳號之密碼需改成目標IT現有的值

                        connectionBuilder.Password = builder.Password;
                    }
                }
            }

            // Runs on every path: for sa, the password is replaced only when the restore
            // configuration's user is also sa, otherwise the string is written back as parsed.
            this.infoFloServiceConfig.WriteSqlServerConnectionString(connectionBuilder.ToString());
        }

        /// <summary>
        /// 取得Sql connection string
        /// </summary>
        public string GetConnectionString()
        {
            string connectionString = infoFloServiceConfig.GetSqlServerConnectionString();
            // Null, whitespace-only or local strings are replaced by a LocalDB string; a remote
            // one is returned exactly as configured.
            if (string.IsNullOrWhiteSpace(connectionString) || !IsRemoteSqlServer(new SqlConnectionStringBuilder(connectionString)))
            {
                // The database is expected as database.mdf in the Windows service folder, attached
                // by path with integrated security and a 30-second connect timeout.
                string filePath = Path.Combine(infoFloServiceConfig.GetWindowsServicePath(), "database.mdf");
                connectionString = string.Format("Data Source=(LocalDB)\\v11.0;AttachDbFilename={0};Integrated Security=True;Connect Timeout=30", filePath);
            }
            return connectionString;
        }

        #endregion

        #region Private methodes

        /// <summary>
        /// 是否遠端資料庫。原則上為 InfoFlo Server(localhost 或電腦名稱)都表示為本機資料庫，否則就視為遠端資料庫。
        /// </summary>
        private static bool IsRemoteSqlServer(SqlConnectionStringBuilder connectionStringBuilder)
        {
            // A server is local when its data source contains Constants.SQL_SERVER_NAME anywhere,
            // ignoring case, so that name plus an instance suffix is local and any other host or
            // IP is remote; a null builder counts as local.
            return connectionStringBuilder != null && connectionStringBuilder.DataSource.IndexOf(Constants.SQL_SERVER_NAME, System.StringComparison.OrdinalIgnoreCase) == -1;
        }

        /// <summary>
        /// 將名稱轉為 T-SQL 的識別碼格式 [name]
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            // Closing brackets are doubled so a name cannot end the identifier early: a]b becomes
            // [a]]b], and null gives [].
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        /// <summary>
        /// 將文字轉為 T-SQL 的字串常值格式 'value'
        /// </summary>
        private static string QuoteString(string value)
        {
            // Single quotes are doubled: O'Neil becomes 'O''Neil', and null gives ''.
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        #endregion
    }
}
