/*
 * Declares a contract for backing up the SQL connection string and restoring it from a backup
 * file.
 */
namespace PELDEBEX.ServerCluster.Personal.Backup
{
    public interface ISqlConnectionStringBackup
    {
        string Backup();

        void Restore(string sqlConnectionStringBackupFile);

        string GetConnectionString();
    }
}
