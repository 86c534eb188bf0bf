using System;

namespace PELDEBEX.ServerCluster.Personal.Backup
{
    /// <summary>
    /// Outcome of the last backup, kept in Constants.StatusXmlFile.
    /// </summary>
    [Serializable]
    public class Status
    {
        public bool IsSuccessful { get; set; }

        public DateTime BackupTime { get; set; }
    }
}
