using System;

namespace PELDEBEX.ServerCluster.Personal.Backup
{
    [Serializable]
    public class BackupParam
    {
        public bool IsFullBackup { get; set; }

        public string BackupFile { get; set; }

        /// <summary>
        /// The full backup that a differential is built on.
        /// </summary>
        public string FullBackupFile { get; set; }

        /// <summary>
        /// Depot files written after this time go into a differential.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }
}
