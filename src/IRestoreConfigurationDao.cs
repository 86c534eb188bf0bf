/*
 * Reads and saves the configuration of the restore target.
 */
namespace PELDEBEX.ServerCluster.Personal.Backup
{
    public interface IRestoreConfigurationDao
    {
        RestoreConfiguration Get();

        void Save(RestoreConfiguration restoreConfiguration);
    }
}
