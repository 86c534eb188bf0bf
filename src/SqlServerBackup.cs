/*
 * Backs up and restores the configured SQL Server database through the file system of the machine
 * that hosts the server. Backup asks a backup agent for the server-side backup folder, and runs
 * BACKUP DATABASE there. The agent is a remoting proxy when the server is remote, or an in-process
 * service otherwise. Backup then pulls the file into the local work folder through a file-transfer
 * client. Restore pushes a file to the server the same way, finds the instance's default data
 * folder, drops any database of the fixed name and restores into it. Whether the server is remote
 * is read from the backup configuration for both operations.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.BinaryFile.Delegate;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Personal.Backup
{
    public class SqlServerBackup : ISqlServerBackUp
    {
        #region Private member

        /// <summary>
        /// Shared by all instances and assigned once in the static constructor.
        /// </summary>
        private static readonly ILogger logger;
        private readonly IBackupConfigurationDao backupConfigurationDao;
        private readonly IRestoreConfigurationDao restoreConfigurationDao;
        /// <summary>
        /// Overwritten on every GetAgent call, so it does not act as a cache.
        /// </summary>
        private IBackupAgentService backupAgentService;
        /// <summary>
        /// Created on first use and kept for the instance's lifetime, so later configuration
        /// changes do not switch it between local and remote.
        /// </summary>
        private IFileTransferClient fileTransferClient;

        #endregion

        #region Properties

        public bool Enabled
        {
            // Reads the configuration on every access; a LocalDB setup disables this backup.
            get { return !backupConfigurationDao.Get().IsLocalDB; }
        }

        #endregion

        #region Constructor

        public SqlServerBackup(IBackupConfigurationDao backupConfigurationDao, IRestoreConfigurationDao restoreConfigurationDao)
        {
            this.backupConfigurationDao = backupConfigurationDao;
            this.restoreConfigurationDao = restoreConfigurationDao;
        }

        static SqlServerBackup()
        {
            logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// 備份資料庫，及備份檔名固定為 database.bak
        /// </summary>
        public string Backup()
        {
            using (SqlConnection sqlConnection = new SqlConnection(backupConfigurationDao.Get().ConnectionString))
            {
                try
                {
                    // The path lies on the server machine, where SQL Server writes the backup;
                    // each GetAgent call builds a new agent, and any previous file there is
                    // removed first.
                    string path = Path.Combine(this.GetAgent().GetBackupPath(), Constants.BACKUP_DATABASE_FILENAME);
                    this.GetAgent().Delete(path);

                    // Database name and path are passed as parameters; INIT overwrites existing
                    // backup sets in the file and CHECKSUM has the server verify page checksums
                    // while writing.
                    string exportCommand = "BACKUP DATABASE @databaseName TO DISK = @path WITH INIT, CHECKSUM";

                    // 建立Command 物件並指定SQL命令與連線物件
                    using (SqlCommand sqlcmd = sqlConnection.CreateCommand())
                    {
                        sqlConnection.Open();
                        // Large databases can exceed the default 30-second command timeout.
                        sqlcmd.CommandTimeout = 600; // 10分鐘
                        sqlcmd.CommandText = exportCommand;
                        sqlcmd.Parameters.AddWithValue("@databaseName", backupConfigurationDao.Get().DatabaseName);
                        sqlcmd.Parameters.AddWithValue("@path", path);
                        sqlcmd.ExecuteNonQuery();

                        // 關閉連線
                        sqlConnection.Close();
                    }

                    // Copies the server-side file to a local temporary file, which is then moved
                    // to a fixed name in the work folder so each backup replaces the last.
                    string remoteTempfile = this.GetFileTransfer().DownloadFile(path, true);

                    string localFile = Path.Combine(Constants.WORK_PATH_UNC, Constants.BACKUP_DATABASE_FILENAME);

                    // File.Move throws if the destination exists, so the old file is deleted
                    // first.
                    Disk.SafeDelete(localFile);
                    Disk.SafeCreateDirectory(Constants.WORK_PATH_UNC);
                    File.Move(remoteTempfile, localFile);

                    return localFile;
                }
                catch (Exception exception)
                {
                    // Any failure in the agent, the SQL command or the file moves is logged and
                    // reported as a null path rather than thrown.
                    logger.LogError(exception, "Prepare sqlserver backup fail");

                    return null;
                }
            }
        }

        /// <summary>
        /// 還原資料庫
        /// </summary>
        /// <param name="backupFile"></param>
        public void Restore(string backupFile)
        {
            // The connection comes from the restore configuration, while GetFileTransfer still
            // chooses local or remote from the backup configuration.
            using (SqlConnection sqlConnection = new SqlConnection(restoreConfigurationDao.Get().ConnectionString))
            {
                // The upload returns the path at which the server can read the file; that path,
                // not backupFile, is given to RESTORE.
                string remoteFile = this.GetFileTransfer().UploadTempFile(backupFile);
                string dbName = Constants.BACKUP_DATABASE_NAME;
                // Appending the name lets GetDirectoryName yield the folder: a data path D:\Data\
                // gives D:\Data\name, then D:\Data. If the property is NULL the whole expression
                // is NULL, ExecuteScalar returns DBNull, the as cast gives null, and
                // Constants.DbCachePath is kept.
                string getDefaultDirectoryCommand = "select cast(serverproperty('instancedefaultdatapath') as nvarchar(512)) + '" + dbName + "'";
                string dataPath = Constants.DbCachePath;
                using (SqlCommand sqlcmd = sqlConnection.CreateCommand())
                {
                    sqlConnection.Open();
                    // 取得資料庫預設的資料位置
                    sqlcmd.CommandText = getDefaultDirectoryCommand;
                    string serverPath = sqlcmd.ExecuteScalar() as string;
                    if (!string.IsNullOrEmpty(serverPath))
                    {
                        dataPath = Path.GetDirectoryName(serverPath);
                    }

                    sqlConnection.Close();
                }

                // The folder is created on the machine running this code.
                Disk.SafeCreateDirectory(dataPath);
                string databasePath = Path.Combine(dataPath, Constants.MDF_FILENAME);
                string databaseLogPath = Path.Combine(dataPath, Constants.LDF_FILENAME);
                // Drops any existing database of that name so RESTORE creates it afresh; the IF
                // EXISTS guard lets a first restore run without error.
                string dropDataBase = string.Format("Use Master IF EXISTS(select * from sys.databases where name = '{0}') DROP DATABASE [{0}]", dbName);
                // MOVE maps the backup's logical data and log names onto the chosen folder, so the
                // files land there wherever the backed-up database kept them.
                string restorefileCommand = "Use Master RESTORE DATABASE [" + dbName + "] " +
                                            "FROM DISK = @backupFile " +
                                            "WITH " +
                                            " MOVE '" + Constants.MDF_LOGICNAME + "' TO @databasePath, " +
                                            " MOVE '" + Constants.LDF_LOGICNAME + "' TO @databaseLogPath";
                using (SqlCommand sqlcmd = sqlConnection.CreateCommand())
                {
                    sqlConnection.Open();
                    sqlcmd.CommandText = dropDataBase;
                    sqlcmd.ExecuteNonQuery();
                    // The same command object is reused; parameters are added only after the DROP
                    // has run, so that batch executes without them.
                    sqlcmd.CommandText = restorefileCommand;
                    sqlcmd.Parameters.AddWithValue("@backupFile", remoteFile);
                    sqlcmd.Parameters.AddWithValue("@databasePath", databasePath);
                    sqlcmd.Parameters.AddWithValue("@databaseLogPath", databaseLogPath);
                    sqlcmd.ExecuteNonQuery();
                    sqlConnection.Close();
                }
            }
        }

        #endregion

        #region Private methodes

        /// <summary>
        /// 與遠端Agent服務通訊取得資料庫備份/還原檔案
        /// </summary>
        private IBackupAgentService GetAgent()
        {
            // A new agent is made on each call; a remote server is reached through a .NET Remoting
            // proxy at its host name.
            if (backupConfigurationDao.Get().IsRemoteSqlServer)
            {
                string agentUrl = string.Format("InfoWebServiceIPCchannel://{0}/BackupAgentService", this.GetMachineName());
                backupAgentService = (IBackupAgentService)Activator.GetObject(typeof(IBackupAgentService), agentUrl);
            }
            else
            {
                backupAgentService = new BackupAgentService();
            }

            return backupAgentService;
        }

        /// <summary>
        /// 取得遠端資料庫伺服器的主機名
        /// </summary>
        private string GetMachineName()
        {
            string machineName = backupConfigurationDao.Get().Server;
            if (machineName.IndexOf("\\", System.StringComparison.Ordinal) > -1)
            {
                machineName = machineName.Substring(0, machineName.IndexOf("\\", System.StringComparison.Ordinal));
            }

            if (string.Compare(machineName, "127.0.0.1", System.StringComparison.OrdinalIgnoreCase) == 0)
            {
                machineName = Constants.SQL_SERVER_NAME;
            }

            return machineName;
        }

        /// <summary>
        /// 與遠端檔案的通訊
        /// </summary>
        private IFileTransferClient GetFileTransfer()
        {
            if (this.fileTransferClient == null)
            {
                if (backupConfigurationDao.Get().IsRemoteSqlServer)
                {
                    string serviceUrl = string.Format(@"InfoWebServiceIPCchannel://{0}/FileTransferService", this.GetMachineName());
                    IFileTransferServer server = (IFileTransferServer)Activator.GetObject(typeof(IFileTransferServer), serviceUrl);
                    // The client uses the work folder as its local end.
                    this.fileTransferClient = new FileTransferClient(server, Constants.WORK_PATH_UNC);
                }
                else
                {
                    this.fileTransferClient = new LocalFileTransferClient();
                }
            }

            return this.fileTransferClient;
        }

        #endregion
    }
}
