using System;

namespace PELDEBEX.ServerCluster.Personal.Backup
{
    /// <summary>
    /// One restore point: an archive and, for a differential, the full backup it builds on.
    /// </summary>
    [Serializable]
    public class RestoreEntity
    {
        public bool IsFullBackup { get; set; }

        public DateTime Date { get; set; }

        public string FullBackupFile { get; set; }

        public string Destination { get; set; }

        public long Size { get; set; }

        public RestoreStatus Status { get; set; }
    }

    public enum RestoreStatus
    {
        Ready,
        Available,
        Destroyed
    }
}
