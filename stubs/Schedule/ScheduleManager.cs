// Stand-in for the PELDEBEX.Library.Schedule library (not available here): schedules kept as JSON,
// and a thread that runs a task when one falls due.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Extensions.Logging;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Json;

namespace PELDEBEX.Library.Schedule
{
    public enum TaskStatus
    {
        Ready,
        InProgress
    }

    public interface ITask<T>
    {
        TaskStatus Status { get; }

        bool RecoverRequired { get; }

        void Run(T data);

        void Recover();
    }

    /// <summary>Runs at NextRun, then every Interval, with Data.</summary>
    public class Schedule<T>
    {
        public DateTime NextRun { get; set; }

        public TimeSpan Interval { get; set; }

        public T Data { get; set; }
    }

    public interface IScheduleDao<T>
    {
        IList<Schedule<T>> LoadAll();

        void SaveAll(IList<Schedule<T>> schedules);
    }

    public class ScheduleDao<T> : IScheduleDao<T>
    {
        private readonly string _file;

        public ScheduleDao(string file)
        {
            _file = file;
        }

        public IList<Schedule<T>> LoadAll()
        {
            return File.Exists(_file) ? JsonUtils.FromJsonFile<List<Schedule<T>>>(_file) : new List<Schedule<T>>();
        }

        public void SaveAll(IList<Schedule<T>> schedules)
        {
            JsonUtils.ToJsonFile(schedules, _file);
        }
    }

    public class ScheduleManager<T>
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(typeof(ScheduleManager<T>));
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
        private readonly IScheduleDao<T> _scheduleDao;
        private readonly ITask<T> _task;
        private readonly IThread _thread;
        private readonly IDateTime _dateTime;
        private volatile bool _running;

        public ScheduleManager(IScheduleDao<T> scheduleDao, ITask<T> task, IThread thread, IDateTime dateTime)
        {
            _scheduleDao = scheduleDao;
            _task = task;
            _thread = thread;
            _dateTime = dateTime;
        }

        public ScheduleManager(IScheduleDao<T> scheduleDao, ITask<T> task)
            : this(scheduleDao, task, new ThreadService(), new DateTimeService())
        {
        }

        public void Start()
        {
            _running = true;
            new Thread(Loop) {Name = "ScheduleManager", IsBackground = true}.Start();
        }

        public void Stop()
        {
            _running = false;
        }

        private void Loop()
        {
            while (_running)
            {
                try
                {
                    RunDueSchedules();
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "Schedule");
                }

                _thread.Sleep(PollInterval);
            }
        }

        private void RunDueSchedules()
        {
            var schedules = _scheduleDao.LoadAll();
            var changed = false;
            foreach (var schedule in schedules)
            {
                var now = _dateTime.Now;
                if (schedule.NextRun > now || _task.Status != TaskStatus.Ready)
                {
                    continue;
                }

                Logger.LogInformation("Running schedule due at {NextRun}", schedule.NextRun);
                _task.Run(schedule.Data);
                while (schedule.NextRun <= now && schedule.Interval > TimeSpan.Zero)
                {
                    schedule.NextRun += schedule.Interval;
                }

                if (schedule.Interval <= TimeSpan.Zero)
                {
                    schedule.NextRun = DateTime.MaxValue;
                }

                changed = true;
            }

            if (changed)
            {
                _scheduleDao.SaveAll(schedules);
            }
        }
    }
}
