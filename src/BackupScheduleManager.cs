/*
 * Schedule manager for BackupConfiguration that adds no logic of its own and only forwards its
 * constructor arguments to ScheduleManager.
 */
using PELDEBEX.Utils.Common;
using PELDEBEX.Library.Schedule;

namespace PELDEBEX.ServerCluster.Personal.Backup
{

    public class BackupScheduleManager : ScheduleManager<BackupConfiguration>
    {
        public BackupScheduleManager(IScheduleDao<BackupConfiguration> scheduleDao,
            ITask<BackupConfiguration> task, IThread thread, IDateTime dateTime)
            : base(scheduleDao, task, thread, dateTime)
        {
        }

        /// <summary>
        /// Omits the thread and clock dependencies, leaving the base class to supply them.
        /// </summary>
        public BackupScheduleManager(IScheduleDao<BackupConfiguration> scheduleDao, ITask<BackupConfiguration> task)
            : base(scheduleDao, task)
        {

        }
    }
}
