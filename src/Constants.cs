using System;
using System.IO;

namespace PELDEBEX.ServerCluster.Personal.Backup
{
    public static class Constants
    {
        /// <summary>
        /// Windows Installer product code of the product that is backed up.
        /// </summary>
        public const string ProductId = "{6D1C7E4A-3B52-4F0E-9A87-2C5D0B4E91F3}";

        /// <summary>
        /// The product's SQL Server database; its licence file is named after it too.
        /// </summary>
        public const string BACKUP_DATABASE_NAME = "InfoFloServer";

        public const string BACKUP_DATABASE_FILENAME = "database.bak";

        public const string SQL_CONNECTION_STRING_FILE_NAME = "SqlConnectionString.txt";

        /// <summary>
        /// This machine's name: a data source that contains it is a local SQL Server.
        /// </summary>
        public static readonly string SQL_SERVER_NAME = Environment.MachineName;

        /// <summary>
        /// Local folder where files from the SQL Server's machine are put.
        /// </summary>
        public static readonly string WORK_PATH_UNC = Path.Combine(Path.GetTempPath(), "PersonalBackup");

        /// <summary>
        /// Data folder for a restored database when the server names none.
        /// </summary>
        public static readonly string DbCachePath = Path.Combine(WORK_PATH_UNC, "DbCache");

        public const string MDF_FILENAME = BACKUP_DATABASE_NAME + ".mdf";

        public const string LDF_FILENAME = BACKUP_DATABASE_NAME + "_log.ldf";

        public const string MDF_LOGICNAME = BACKUP_DATABASE_NAME;

        public const string LDF_LOGICNAME = BACKUP_DATABASE_NAME + "_log";

        public const string StatusXmlFile = "BackupStatus.xml";

        /// <summary>
        /// Added to an archive's path to name its info file.
        /// </summary>
        public const string BackupInfoExtension = ".info";
    }
}
