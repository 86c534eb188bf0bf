/*
 * Stores restore points: saves, removes and loads them, finds the latest full backup and gives
 * LoadLatestDifferialCount.
 */
using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Personal.Backup
{
    public interface IRestoreDao
    {
        void Save(RestoreEntity restoreEntity);

        void Remove(RestoreEntity restoreEntity);

        IList<RestoreEntity> LoadAll();

        RestoreEntity GetLatestFullBackup();

        int LoadLatestDifferialCount();
    }
}
