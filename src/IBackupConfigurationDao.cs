/*
 * Reads and saves the backup configuration and tests its database connection.
 */
namespace PELDEBEX.ServerCluster.Personal.Backup
{
    public interface IBackupConfigurationDao
    {
        BackupConfiguration Get();

        void Save(BackupConfiguration backupConfiguration);

        bool TestConnectoin();
    }
}
