namespace PELDEBEX.ServerCluster.Personal.Backup
{
    /// <summary>
    /// Where and how backup archives are named.
    /// </summary>
    public class BackupStorage
    {
        public static BackupStorage Instance { get; } = new BackupStorage();

        private BackupStorage()
        {
        }

        /// <summary>
        /// Format for string.Format with the backup time as argument 0.
        /// </summary>
        public string FileNameFormat => "Backup_{0:yyyyMMdd_HHmmss_fff}.zip";
    }
}
