/*
 * The generic schedule DAO with its schedule data fixed to BackupConfiguration.
 */
using PELDEBEX.Library.Schedule;

namespace PELDEBEX.ServerCluster.Personal.Backup
{
    public interface IBackupScheduleDao : IScheduleDao<BackupConfiguration>
    {
    }
}
