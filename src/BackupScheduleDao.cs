/*
 * Schedule storage for backup configurations; all behaviour comes from ScheduleDao, bound to the
 * given schedule file path.
 */
using PELDEBEX.Library.Schedule;

namespace PELDEBEX.ServerCluster.Personal.Backup
{
    public class BackupScheduleDao : ScheduleDao<BackupConfiguration>, IBackupScheduleDao
    {
        public BackupScheduleDao(string scheduleFilePath)
            : base(scheduleFilePath)
        {
        }

    }
}
