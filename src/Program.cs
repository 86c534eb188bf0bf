/*
 * Builds the service's object graph once and then serves it. The constructor shares one installer
 * wrapper, one service config, one restore configuration DAO and one FileService among the parts
 * that need them. Start exposes BackupBiz and RestoreDao over IPC and starts the schedule thread.
 * Main uses the current directory as the work folder and then blocks.
 */
using System;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Win32;
using StandIn.Remoting;

namespace PELDEBEX.ServerCluster.Personal.Backup
{
    /// <summary>
    /// The backup service: builds the business classes over their files in the working folder,
    /// publishes BackupBiz and RestoreDao on the IPC port IpcPortName and runs the backup schedule.
    /// </summary>
    public class Program
    {
        public const string IpcPortName = "PersonalBackupService";

        public Program(string workFolder)
        {
            var windowsInstaller = new WindowsInstaller();
            var infoFloServiceConfig = new InfoFloServiceConfig(windowsInstaller);
            // This one instance is handed to both SqlConnectionStringBackup and SqlServerBackup
            // below.
            var restoreConfigurationDao = new RestoreConfigurationDao(infoFloServiceConfig, Path.Combine(workFolder, "RestoreConfiguration.json"));
            BackupConfigurationDao = new BackupConfigurationDao(infoFloServiceConfig, Path.Combine(workFolder, "BackupConfiguration.json"));
            var sqlConnectionStringBackup = new SqlConnectionStringBackup(infoFloServiceConfig, restoreConfigurationDao);
            // This line reads the BackupConfigurationDao property, so the property must be
            // assigned above it.
            var sqlServerBackup = new SqlServerBackup(BackupConfigurationDao, restoreConfigurationDao);
            var fileService = new FileService();
            RestoreDao = new RestoreDao(Path.Combine(workFolder, "RestorePoints.json"), fileService);
            // The same SqlConnectionStringBackup goes to BackupBiz both directly and inside
            // BackupUtils.
            BackupBiz = new BackupBiz(RestoreDao, sqlServerBackup, sqlConnectionStringBackup, new BackupUtils(sqlConnectionStringBackup),
                windowsInstaller, fileService, new DirectoryService());
            // Scheduled runs reach the BackupBiz built above through BackupAdapter, and schedules
            // are kept in BackupSchedule.json in the work folder.
            ScheduleManager = new BackupScheduleManager(new BackupScheduleDao(Path.Combine(workFolder, "BackupSchedule.json")), new BackupAdapter(BackupBiz));
        }

        public BackupConfigurationDao BackupConfigurationDao { get; }

        public RestoreDao RestoreDao { get; }

        public BackupBiz BackupBiz { get; }

        public BackupScheduleManager ScheduleManager { get; }

        /// <summary>
        /// Call this once only: registering the channel named PersonalBackup a second time makes
        /// .NET Remoting throw.
        /// </summary>
        public void Start()
        {
            // With false, this channel is built without a listening port, so this process only
            // calls out on it.
            ChannelServices.RegisterChannel(new InfoWebServiceChannel(false), false);
            ChannelServices.RegisterChannel(new IpcServerChannel("PersonalBackup", IpcPortName), false);
            // Marshal publishes this already-built instance, so every client shares the same
            // object and its state.
            RemotingServices.Marshal(BackupBiz, nameof(BackupBiz));
            RemotingServices.Marshal(RestoreDao, nameof(RestoreDao));
            ScheduleManager.Start();
        }

        public static void Main()
        {
            // The JSON files are read from and written to whatever directory the process was
            // started in.
            new Program(Environment.CurrentDirectory).Start();
            Console.WriteLine("Personal backup service: ipc://{0}/BackupBiz and ipc://{0}/RestoreDao", IpcPortName);
            // Keeps the process alive for remoting clients and the schedule, so Main never
            // returns.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
