/*
 * Runs whole backup and restore jobs through a World and checks what they leave behind: the
 * archives, the restore point file, the status XML, the progress entries and the service stop and
 * start requests recorded by ServiceController. Each job goes through World.Run or World.Backup,
 * which poll BackupBiz.GetState until the state is Ready after a completion or an error, so the
 * assertions work on the entries collected along the way. ServiceController.Requests is static and
 * outlives each job, so a test clears it before the job whose requests it checks.
 */
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using PELDEBEX.Library.WindowsService;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Win32;
using Xunit;

namespace PELDEBEX.ServerCluster.Personal.Backup.Tests
{
    public class BackupRestoreTests
    {
        [Fact]
        public void FullBackupArchivesTheProductAndTheSqlServerDatabase()
        {
            using (var world = new World())
            {
                // Requests still holds entries from earlier jobs; clearing it lets the check at
                // the end see only this backup's requests.
                ServiceController.Requests.Clear();
                var progress = world.Backup(true);

                // A new RestoreDao reads the restore points back from the file the job wrote, and
                // Assert.Single requires exactly one point.
                var point = Assert.Single(new RestoreDao(world.Product.File("work/RestorePoints.json"), new FileService()).LoadAll());
                Assert.True(point.IsFullBackup);
                Assert.Equal(RestoreStatus.Available, point.Status);
                // Next to each archive the job writes a file whose name is the archive path plus
                // BackupInfoExtension.
                Assert.True(File.Exists(point.Destination + Constants.BackupInfoExtension));
                Assert.Equal(world.Target, Path.GetDirectoryName(point.Destination));
                // The expected list is every product file plus the database backup and the saved
                // connection string file, sorted ordinally as World.Entries sorts, so the archive
                // must hold exactly these entries and no others.
                Assert.Equal(World.ProductFiles.Concat(new[] {Constants.BACKUP_DATABASE_FILENAME, Constants.SQL_CONNECTION_STRING_FILE_NAME}).OrderBy(n => n, System.StringComparer.Ordinal),
                    World.Entries(point.Destination));
                Assert.True(Constants.StatusXmlFile.FromXmlFile<Status>().IsSuccessful);

                // Start, error and completion entries are left out, so only in-progress
                // percentages remain; one must fall strictly between 18 and 92, and the largest
                // must be 100.
                var percentages = progress.Where(p => !p.IsStart && !p.IsError && !p.IsComplete).Select(p => p.Percentage).ToList();
                Assert.Contains(percentages, p => p > 18 && p < 92);
                Assert.Equal(100, percentages.Max());
                Assert.Contains(progress, p => p.IsComplete);
                Assert.DoesNotContain(progress, p => p.IsError);
                // The exact sequence means the job stopped the product service once and then
                // started it once, with no other requests.
                Assert.Equal(new[] {"Stop VserverService-InfoFlo", "Start VserverService-InfoFlo"}, ServiceController.Requests);
            }
        }
        [Fact]
        public void DifferentialAndRestoreBringBackTheProductAndTheDatabase()
        {
            using (var world = new World())
            {
                world.Backup(true);
                var full = world.Program.RestoreDao.GetLatestFullBackup();
                // The short pause separates the files written next, in time, from the full backup
                // just taken.
                Thread.Sleep(50);
                world.Product.File("Depot/b/new.bin", "new");
                world.Product.File("Database/runtime.dat", "v2");
                // A limit of one differential lets this non-forced backup be a differential of the
                // full backup.
                world.Backup(false, 1);
                var differential = world.Program.RestoreDao.LoadAll().Single(p => !p.IsFullBackup);
                // A differential records the full backup it builds on by that archive's path.
                Assert.Equal(full.Destination, differential.FullBackupFile);
                // Of the Depot files only the newly added one is in the differential; the
                // unchanged Depot files are not.
                Assert.Equal(new[] {"Depot/b/new.bin"}, World.Entries(differential.Destination).Where(e => e.StartsWith("Depot/")));
                // The limit of one is now reached, so this non-forced backup is expected to become
                // a second full backup.
                world.Backup(false, 1);
                Assert.Equal(2, world.Program.RestoreDao.LoadAll().Count(p => p.IsFullBackup));

                // These changes made after the backups are what the restore has to undo: a changed
                // file, a deleted file and a changed database file.
                world.Product.File("Vsign/DB/index.db", "changed");
                File.Delete(world.Product.File("Depot/b/new.bin"));
                File.WriteAllText(world.DatabaseFile, "database v2");
                // The saved restore settings point at the SqlServerStandIn port with user sa; the
                // password is saved only after Encryption.EncryptRegistry has encrypted it.
                new RestoreConfigurationDao(new InfoFloServiceConfig(new WindowsInstaller()), world.Product.File("work/RestoreConfiguration.json"))
                    .Save(new RestoreConfiguration {Server = "localhost," + world.Port, Username = "sa", Password = Encryption.EncryptRegistry("secret")});
                // The full archive comes first and its differential second.
                var progress = world.Run(() => world.Program.BackupBiz.RestoreAsync(new[] {full.Destination, differential.Destination}));

                Assert.DoesNotContain(progress, p => p.IsError);
                // The expected content comes from the full backup for index.db, from the
                // differential for new.bin and runtime.dat, and from the full backup's state for
                // the database file.
                Assert.Equal("v1 Vsign/DB/index.db", File.ReadAllText(world.Product.File("Vsign/DB/index.db")));
                Assert.Equal("new", File.ReadAllText(world.Product.File("Depot/b/new.bin")));
                Assert.Equal("v2", File.ReadAllText(world.Product.File("Database/runtime.dat")));
                Assert.Equal("database v1", File.ReadAllText(world.DatabaseFile));
                // The restore rewrote the product config, and writing it keeps the previous file
                // as this numbered copy.
                Assert.True(File.Exists(world.Product.File("VserverService.exe (1).config")));
                var connection = new InfoFloServiceConfig(new WindowsInstaller()).GetSqlServerConnectionString();
                // The expected string is normalised through SqlConnectionStringBuilder, and the
                // connection string read back from the config must equal that normalised form.
                Assert.Equal(new SqlConnectionStringBuilder(world.ConnectionString).ToString(), connection);

                world.Backup(true);
                // A full backup taken after a restore still contains the database backup file.
                Assert.Contains(Constants.BACKUP_DATABASE_FILENAME, World.Entries(world.Program.RestoreDao.GetLatestFullBackup().Destination));

                world.StopStandIn();
                // The restarted SqlServerStandIn.exe process gets --no-default-data-path, and the
                // restore below is then expected to place the database under
                // Constants.DbCachePath.
                world.StartStandIn("--no-default-data-path");
                // Pooled connections to the killed process are dropped, so the next job has to
                // open new ones.
                SqlConnection.ClearAllPools();
                var cachedDatabase = Path.Combine(Constants.DbCachePath, Constants.MDF_FILENAME);
                // Any file left at the cache path from earlier is removed, so the content checked
                // at the end can only come from this restore.
                Disk.SafeDelete(cachedDatabase);
                Assert.DoesNotContain(world.Run(() => world.Program.BackupBiz.RestoreAsync(new[] {full.Destination})), p => p.IsError);
                Assert.Equal("database v1", File.ReadAllText(cachedDatabase));
            }
        }

        [Fact]
        public void CancelStopsARestoreBeforeItDeletesAnythingAndAFailedRestoreStartsTheServiceAgain()
        {
            using (var world = new World())
            {
                var biz = world.Program.BackupBiz;
                // missing.zip does not exist, so the restore would fail if it ran to its end.
                biz.RestoreAsync(new[] {world.Product.File("missing.zip")});
                // SpinUntil waits at most 5000 ms for InProgress, and its result is not checked.
                SpinWait.SpinUntil(() => biz.GetState().Status == BackupStatus.InProgress, 5000);
                biz.Cancel();
                Assert.Equal(BackupStatus.Ready, biz.GetState().Status);
                // The six-second wait gives any work still running time to reach the delete step,
                // so the checks below would catch it if Cancel had not stopped it.
                Thread.Sleep(6000);
                Assert.True(File.Exists(world.Product.File("Vsign/DB/index.db")));
                // No "Delete Files" entry means the delete step never began.
                Assert.DoesNotContain(biz.GetState().Progresses, p => p.Message == "Delete Files");

                ServiceController.Requests.Clear();
                // Run to its end without a cancel, the same restore reports exactly one error and
                // still stops and then starts the service.
                Assert.Single(world.Run(() => biz.RestoreAsync(new[] {world.Product.File("missing.zip")})), p => p.IsError);
                Assert.Equal(new[] {"Stop VserverService-InfoFlo", "Start VserverService-InfoFlo"}, ServiceController.Requests);
            }
        }

        [Fact]
        public void FailedBackupsRecordNoRestorePointAndStartTheServiceAgain()
        {
            using (var world = new World())
            {
                var biz = world.Program.BackupBiz;
                // TestConnectoin must succeed against the running SqlServerStandIn process before
                // the backups start.
                Assert.True(world.Program.BackupConfigurationDao.TestConnectoin());
                world.Run(() =>
                {
                    world.Program.BackupBiz.BackupAsync(new BackupConfiguration {ForceFullBackup = true, TargetDir = world.Target});
                    SpinWait.SpinUntil(() => biz.GetState().Status == BackupStatus.InProgress, 5000);
                    // This second request arrives while the first job is InProgress; afterwards
                    // only one restore point and two files, the archive and its info file, exist,
                    // so the second request produced no archive.
                    world.Program.BackupBiz.BackupAsync(new BackupConfiguration {ForceFullBackup = true, TargetDir = world.Target});
                });
                Assert.Single(world.Program.RestoreDao.LoadAll());
                Assert.Equal(2, Directory.GetFiles(world.Target).Length);

                // Without the database file the SQL Server database backup fails, and the error
                // message must start with the checked text.
                File.Delete(world.DatabaseFile);
                ServiceController.Requests.Clear();
                var progress = world.Backup(true);
                Assert.StartsWith("Unable to back up the SQL Server database", progress.Single(p => p.IsError).Message);
                // After the failure the last request is a start, so the service runs again.
                Assert.Equal("Start VserverService-InfoFlo", ServiceController.Requests.Last());

                world.StopStandIn();
                SqlConnection.ClearAllPools();
                // With the process killed and the pools cleared, TestConnectoin now reports false.
                Assert.False(world.Program.BackupConfigurationDao.TestConnectoin());
                ServiceController.Requests.Clear();
                Assert.Single(world.Backup(true), p => p.IsError);
                Assert.Equal("Start VserverService-InfoFlo", ServiceController.Requests.Last());
                // Neither failed backup added a restore point, and the status file records the
                // last job as unsuccessful.
                Assert.Single(world.Program.RestoreDao.LoadAll());
                Assert.False(Constants.StatusXmlFile.FromXmlFile<Status>().IsSuccessful);
            }
        }
    }
}
