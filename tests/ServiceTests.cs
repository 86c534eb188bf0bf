/*
 * Exercises the Program as a running service. One test writes a schedule file with an overdue
 * entry and expects ScheduleManager to move its NextRun on by one interval while no backup starts,
 * because no licence is present. The other starts the built service under Mono and calls BackupBiz
 * and RestoreDao through IPC remoting proxies.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using PELDEBEX.Library.Schedule;
using PELDEBEX.Utils.Json;
using Xunit;

namespace PELDEBEX.ServerCluster.Personal.Backup.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void ADueScheduleReachesTheAdapterWhichStartsNoBackupWithoutALicence()
        {
            using (var product = new Product())
            {
                var scheduleFile = product.File("BackupSchedule.json");
                // A NextRun one minute in the past makes the entry due as soon as the manager
                // starts.
                var due = DateTime.Now.AddMinutes(-1);
                var target = product.File("scheduled");
                JsonUtils.ToJsonFile(new[] {new Schedule<BackupConfiguration> {NextRun = due, Interval = TimeSpan.FromHours(1), Data = new BackupConfiguration {ForceFullBackup = true, TargetDir = target}}}, scheduleFile);
                var program = new Program(product.Path);
                program.BackupBiz.GetState();
                program.ScheduleManager.Start();
                DateTime? NextRun()
                {
                    try
                    {
                        // The manager may be writing the file at this moment: empty or locked reads as not yet.
                        return JsonUtils.FromJsonFile<Schedule<BackupConfiguration>[]>(scheduleFile)?[0].NextRun;
                    }
                    catch (IOException)
                    {
                        // Null keeps the SpinUntil below polling instead of failing the test.
                        return null;
                    }
                }

                try
                {
                    // Waits up to 10 seconds for NextRun to move into the future.
                    Assert.True(SpinWait.SpinUntil(() => NextRun() > DateTime.Now, 10000));
                    // NextRun must be due plus exactly one Interval, so the hour is added to the
                    // old NextRun and not to the current time.
                    Assert.Equal(due.AddHours(1), NextRun());
                    Assert.False(Directory.Exists(target));
                    Assert.Empty(program.BackupBiz.GetState().Progresses);
                }
                finally
                {
                    // Stopping in finally keeps the manager from running on after the test has
                    // ended and its folder is gone.
                    program.ScheduleManager.Stop();
                }
            }
        }

        [Fact]
        public void ThePublishedObjectsAnswerOverRemoting()
        {
            using (var world = new World())
            {
                // StartMono returns once the service prints a line starting with "Personal backup
                // service", and the work folder is the service's working directory.
                using (var service = World.StartMono("PELDEBEX.ServerCluster.Personal.Backup.exe", "", world.Product.File("work"), "Personal backup service"))
                {
                    try
                    {
                        var biz = (IBackupBiz) Activator.GetObject(typeof(IBackupBiz), "ipc://" + Program.IpcPortName + "/BackupBiz");
                        var dao = (IRestoreDao) Activator.GetObject(typeof(IRestoreDao), "ipc://" + Program.IpcPortName + "/RestoreDao");

                        biz.BackupAsync(new BackupConfiguration {ForceFullBackup = true, TargetDir = world.Target});
                        var done = false;
                        // done keeps a completion entry once it has been seen, even if a later
                        // GetState no longer lists it; the wait ends when a completion has been
                        // seen and the status is Ready, or after 60 seconds.
                        SpinWait.SpinUntil(() => (done |= biz.GetState().Progresses.Any(p => p.IsComplete)) && biz.GetState().Status == BackupStatus.Ready, 60000);
                        Assert.True(done && biz.GetBackupStatus().IsSuccessful);

                        var point = Assert.Single(dao.LoadAll());
                        Assert.True(File.Exists(point.Destination));
                        dao.Remove(point);
                        Assert.Empty(dao.LoadAll());
                    }
                    finally
                    {
                        // The service is killed in finally so its process never outlives the test.
                        service.Kill();
                    }
                }
            }
        }
    }
}
