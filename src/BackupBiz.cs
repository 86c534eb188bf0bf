/*
 * Runs backups and restores of the product's installed data on a background thread and reports
 * progress through three events and a static progress log. BackupAsync chooses between a full and
 * a differential backup, then starts a thread that runs Backup; RestoreAsync starts a thread that
 * runs Restore. Both operations claim a static busy flag under a static lock before they start,
 * and their finally blocks reset it, so they exclude each other across all instances. Backup stops
 * the service, checks free space, stages copies in a working folder, optionally backs up SQL
 * Server, restarts the service, zips the staged files together with the depot files, and records
 * the result. Restore stops the service, deletes the data files, extracts the archives, restores
 * the SQL data and restarts the service. Every Fire* call raises its event and appends an item to
 * the log, which GetState hands out and then empties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Extensions.Logging;
using PELDEBEX.Library.WindowsService;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Win32;
using PELDEBEX.Utils.Zip;

namespace PELDEBEX.ServerCluster.Personal.Backup
{
    /// <summary>
    /// Derives from MarshalByRefObject so callers in another application domain get a proxy and do
    /// not receive a copy of the object.
    /// </summary>
    public class BackupBiz : MarshalByRefObject, IBackupBiz
    {
        /// <summary>
        /// The three static fields are shared by every instance, so the busy flag and the progress
        /// log are process-wide.
        /// </summary>
        private static readonly ILogger Logger;
        /// <summary>
        /// Holds the busy status and the progress items added since the last GetState call.
        /// </summary>
        private static readonly BackupState State;
        /// <summary>
        /// Guards State and the status XML file; every read or write of either goes through
        /// TimedLock on this object.
        /// </summary>
        private static readonly object ThreadLock;
        private readonly IBackupUtils _backupUtils;
        private readonly IRestoreDao _restoreDao;
        private readonly ISqlConnectionStringBackup _sqlConnectionStringBackup;
        private readonly ISqlServerBackUp _sqlServerBackup;
        private readonly IWindowsInstaller _windowsInstaller;
        /// <summary>
        /// Holds the most recent worker thread only; each BackupAsync or RestoreAsync call replaces
        /// it, and Cancel aborts whatever it holds.
        /// </summary>
        private Thread _backupBizThread;
        private readonly IDirectory _directory;
        private readonly IFile _file;
        /// <summary>
        /// A relative folder name that serves as the staging root; staged copies are placed under
        /// it, and archive entry names are built relative to it.
        /// </summary>
        private readonly string _prepareArchiveDirectory;
        private EventHandler<BackupErrorEventArgs> _oBackupError;
        private EventHandler<BackupEventArgs> _oBackupProgress;
        private EventHandler<BackupDoneEventArgs> _oBackupDone;
        /// <summary>
        /// Backs StartServiceAfterBackup; it only affects Backup, because Restore always restarts
        /// the service.
        /// </summary>
        private bool _startServiceAfterBackup;

        public BackupBiz(IRestoreDao restoreDao, ISqlServerBackUp sqlServerBackup, ISqlConnectionStringBackup sqlConnectionStringBackup,
            IBackupUtils backupUtils, IWindowsInstaller windowsInstaller, IFile file, IDirectory directory)
        {
            _prepareArchiveDirectory = "PrepareArchive";
            _restoreDao = restoreDao;
            _windowsInstaller = windowsInstaller;
            _file = file;
            _directory = directory;
            _sqlServerBackup = sqlServerBackup;
            _sqlConnectionStringBackup = sqlConnectionStringBackup;
            _backupUtils = backupUtils;
            // Backups restart the service by default unless a caller turns this off.
            StartServiceAfterBackup = true;
        }


        public event EventHandler<BackupErrorEventArgs> BackupError
        {
            add
            {
                // Builds the new delegate list from a snapshot and swaps it in only if the field
                // still holds that snapshot; if another thread changed it, the loop retries with
                // the newer value, so concurrent subscribers are not lost.
                EventHandler<BackupErrorEventArgs> oldEventHandler;
                EventHandler<BackupErrorEventArgs> currentEventHandler = _oBackupError;
                do
                {
                    oldEventHandler = currentEventHandler;
                    var newEventHandler = (EventHandler<BackupErrorEventArgs>) Delegate.Combine(oldEventHandler, value);
                    currentEventHandler = Interlocked.CompareExchange(ref _oBackupError, newEventHandler, oldEventHandler);
                } while (currentEventHandler != oldEventHandler);
            }
            remove
            {
                // Same compare-and-swap retry as add, using Delegate.Remove; removing a handler
                // that is not subscribed leaves the list unchanged.
                EventHandler<BackupErrorEventArgs> oldEventHandler;
                EventHandler<BackupErrorEventArgs> currentEventHandler = _oBackupError;
                do
                {
                    oldEventHandler = currentEventHandler;
                    var newEventHandler = (EventHandler<BackupErrorEventArgs>) Delegate.Remove(oldEventHandler, value);
                    currentEventHandler = Interlocked.CompareExchange(ref _oBackupError, newEventHandler, oldEventHandler);
                } while (currentEventHandler != oldEventHandler);
            }
        }

        public event EventHandler<BackupEventArgs> BackupProgress
        {
            add
            {
                // Uses the same lock-free compare-and-swap loop as BackupError.
                EventHandler<BackupEventArgs> oldEventHandler;
                EventHandler<BackupEventArgs> currentEventHandler = _oBackupProgress;
                do
                {
                    oldEventHandler = currentEventHandler;
                    var newEventHandler = (EventHandler<BackupEventArgs>) Delegate.Combine(oldEventHandler, value);
                    currentEventHandler = Interlocked.CompareExchange(ref _oBackupProgress, newEventHandler, oldEventHandler);
                } while (currentEventHandler != oldEventHandler);
            }
            remove
            {
                EventHandler<BackupEventArgs> oldEventHandler;
                EventHandler<BackupEventArgs> currentEventHandler = _oBackupProgress;
                do
                {
                    oldEventHandler = currentEventHandler;
                    var newEventHandler = (EventHandler<BackupEventArgs>) Delegate.Remove(oldEventHandler, value);
                    currentEventHandler = Interlocked.CompareExchange(ref _oBackupProgress, newEventHandler, oldEventHandler);
                } while (currentEventHandler != oldEventHandler);
            }
        }

        public event EventHandler<BackupDoneEventArgs> BackupDone
        {
            add
            {
                // Uses the same lock-free compare-and-swap loop as BackupError.
                EventHandler<BackupDoneEventArgs> oldEventHandler;
                EventHandler<BackupDoneEventArgs> currentEventHandler = _oBackupDone;
                do
                {
                    oldEventHandler = currentEventHandler;
                    var newEventHandler = (EventHandler<BackupDoneEventArgs>) Delegate.Combine(oldEventHandler, value);
                    currentEventHandler = Interlocked.CompareExchange(ref _oBackupDone, newEventHandler, oldEventHandler);
                } while (currentEventHandler != oldEventHandler);
            }
            remove
            {
                EventHandler<BackupDoneEventArgs> oldEventHandler;
                EventHandler<BackupDoneEventArgs> currentEventHandler = _oBackupDone;
                do
                {
                    oldEventHandler = currentEventHandler;
                    var newEventHandler = (EventHandler<BackupDoneEventArgs>) Delegate.Remove(oldEventHandler, value);
                    currentEventHandler = Interlocked.CompareExchange(ref _oBackupDone, newEventHandler, oldEventHandler);
                } while (currentEventHandler != oldEventHandler);
            }
        }

        /// <summary>
        /// Only the setter is public; the getter is private and is read only by the backup paths of
        /// this class.
        /// </summary>
        public bool StartServiceAfterBackup
        {
            private get { return _startServiceAfterBackup; }
            set { _startServiceAfterBackup = value; }
        }

        #region public functions

        public void BackupAsync(BackupConfiguration backupConfiguration)
        {
            // Returns silently when an operation is already running. The lock is released before
            // the thread starts, so Backup checks the flag again and claims it under the lock.
            using (TimedLock.Lock(ThreadLock))
            {
                if (State.Status == BackupStatus.InProgress)
                {
                    return;
                }
            }

            Disk.SafeCreateDirectory(backupConfiguration.TargetDir);
            // The file name comes from the configured format applied to the local time. The same
            // value becomes the archive path and the Destination that is later recorded.
            var dstFile = Path.Combine(backupConfiguration.TargetDir, string.Format(BackupStorage.Instance.FileNameFormat, DateTime.Now));
            var backupParam = new BackupParam
            {
                IsFullBackup = backupConfiguration.ForceFullBackup,
                BackupFile = dstFile
            };

            // Decides the backup type. A forced full backup is kept as is. Otherwise a
            // differential backup is made only when a full backup exists and fewer differentials
            // than MaximumDifferential follow it. For example, with a maximum of 5, a count of 4
            // gives a differential and a count of 5 gives a full backup.
            if (!backupConfiguration.ForceFullBackup)
            {
                var latestFull = _restoreDao.GetLatestFullBackup();
                if (latestFull != null && _restoreDao.LoadLatestDifferialCount() < backupConfiguration.MaximumDifferential)
                {
                    // The full backup's date becomes the cutoff for the depot files to include. On
                    // the full path Timestamp keeps its default value.
                    backupParam.Timestamp = latestFull.Date;
                    backupParam.FullBackupFile = latestFull.Destination;
                }
                else
                {
                    backupParam.IsFullBackup = true;
                }
            }

            // A background thread does not keep the process alive on shutdown; the lambda unpacks
            // the BackupParam passed to Start.
            _backupBizThread = new Thread(x => Backup((BackupParam) x)) {Name = "VFCPBU", IsBackground = true};
            _backupBizThread.Start(backupParam);
        }

        /// <summary>
        /// Runs the whole backup on the calling thread; BackupAsync runs it on a worker thread, but
        /// it can also be called directly.
        /// </summary>
        public void Backup(BackupParam backupParam)
        {
            try
            {
                // Claims the busy flag. The busy exception raised here reaches the catch below and
                // is reported as a backup error.
                using (TimedLock.Lock(ThreadLock))
                {
                    if (State.Status == BackupStatus.InProgress)
                    {
                        throw new BackupException(StringResources.Message_BackupBusy);
                    }

                    State.Status = BackupStatus.InProgress;
                    // Drops any progress items left unread from the previous run before the start
                    // marker is added.
                    State.Clear();
                    State.Add(new BackupProgress {IsStart = true, Message = "Backup"});
                }

                Logger.LogInformation("Backup");

                // All source paths below are built from the product's install location.
                var productLocation = _windowsInstaller.GetInstallLocation(Constants.ProductId);

                var vservCommonFile = Path.Combine(productLocation, "Database\\VservCommon.mdf");
                var shopMasterFile = Path.Combine(productLocation, "Database\\ShopMaster.mdf");
                var depotFolder = Path.Combine(productLocation, "Depot");
                var runtimeFileFolder = Path.Combine(productLocation, "Database");
                var indexFileFolder = Path.Combine(productLocation, "Vsign\\DB");
                var avFileFolder = Path.Combine(productLocation, "Attach_Files");
                var indexOtgoManifestFile = Path.Combine(productLocation, "Vsign\\Otgo\\manifest.vos");
                var indexGlobalManifestFile = Path.Combine(productLocation, "Vsign\\GLOBAL\\global-manifest.vos");

                // Missing depot or database folders are created so that the size calculation and
                // the copy steps that follow have a source folder.
                if (!Directory.Exists(depotFolder))
                {
                    Directory.CreateDirectory(depotFolder);
                }

                if (!Directory.Exists(runtimeFileFolder))
                {
                    Directory.CreateDirectory(runtimeFileFolder);
                }

                Logger.LogInformation("CheckService");
                FireBackupProgress(new BackupEventArgs(0, StringResources.StopService));
                // The service is stopped before any data is read. Each exit path below restarts it
                // when StartServiceAfterBackup is true.
                StopService();

                Logger.LogInformation("Calculate available size");
                var availableFreeSpace = Disk.GetAvailableFreeSpace(Path.GetDirectoryName(backupParam.BackupFile));
                // A negative free-space value skips the space check entirely, and the backup goes
                // on.
                if (availableFreeSpace >= 0)
                {
                    Logger.LogInformation("Calculate depot size");
                    long depotSize;
                    // Only the depot part differs between the two types: a differential counts
                    // depot data from the timestamp on, while the index and attachment folders are
                    // always counted in full. For example, 10 GB free against 8 + 1 + 2 GB needed
                    // reports the error, restarts the service and returns.
                    if (backupParam.IsFullBackup)
                    {
                        depotSize = _backupUtils.GetDepotSize(depotFolder) + Disk.GetDirectorySize(indexFileFolder) + Disk.GetDirectorySize(avFileFolder);
                    }
                    else
                    {
                        depotSize = _backupUtils.GetDepotSize(depotFolder, backupParam.Timestamp) + Disk.GetDirectorySize(indexFileFolder) + Disk.GetDirectorySize(avFileFolder);
                    }

                    if (availableFreeSpace < depotSize)
                    {
                        var errorMessage = "Backup " + Path.GetPathRoot(backupParam.BackupFile) + " Drive Have No Enough Space";
                        FireBackupError(new BackupErrorEventArgs(BackupOperation.Backup, errorMessage));
                        if (StartServiceAfterBackup)
                        {
                            FireBackupProgress(new BackupEventArgs(93, StringResources.StartService));
                            StartService();
                        }

                        return;
                    }
                }

                Logger.LogInformation("Prepare depot");
                IList<ZipEntry> depotFiles;
                using (new MeasureExecutionTime("Prepare depot"))
                {
                    FireBackupProgress(new BackupEventArgs(0, StringResources.PreparingDepotFile));
                    // The depot files are listed in place and are never copied to staging. The
                    // staged entries are appended to this same list later, so it must be a list
                    // that accepts additions.
                    depotFiles = _backupUtils.GetDepotFiles(depotFolder, backupParam.Timestamp);
                }

                // Wipes any earlier staging content so that leftovers from a failed run are not
                // archived again.
                if (_directory.Exists(_prepareArchiveDirectory))
                {
                    Disk.DeleteAllFiles(_prepareArchiveDirectory, true);
                }

                _directory.SafeCreate(_prepareArchiveDirectory);

                var copySourceList = new List<string>
                {
                    runtimeFileFolder,
                    indexFileFolder,
                    avFileFolder
                };

                Logger.LogInformation("Prepare runtime and index");
                // The index folder is copied into a Vsign subfolder of staging, and the other two
                // folders are copied with the staging root as their destination. The archive list
                // below refers to Database, Vsign\DB and Attach_Files under staging.
                foreach (var copySourceFile in copySourceList)
                {
                    if (copySourceFile == runtimeFileFolder)
                    {
                        FireBackupProgress(new BackupEventArgs(0, StringResources.PreparingRuntimeFile));
                    }

                    if (copySourceFile == indexFileFolder)
                    {
                        FireBackupProgress(new BackupEventArgs(0, StringResources.PreparingIndexFile));
                    }

                    if (copySourceFile == avFileFolder)
                    {
                        FireBackupProgress(new BackupEventArgs(0, StringResources.PreparingAudioVisualFile));
                    }

                    _directory.Copy(copySourceFile, copySourceFile == indexFileFolder ? Path.Combine(_prepareArchiveDirectory, "Vsign") : _prepareArchiveDirectory);
                }

                var indexOtgoManifestTargetFile = Path.Combine(_prepareArchiveDirectory, "Vsign\\Otgo\\manifest.vos");
                // Each single file is copied only when it exists in the install folder.
                if (_file.Exists(indexOtgoManifestFile))
                {
                    _file.Copy(indexOtgoManifestFile, indexOtgoManifestTargetFile);
                }

                var indexGlobalManifestTargetFile = Path.Combine(_prepareArchiveDirectory, "Vsign\\GLOBAL\\global-manifest.vos");
                if (_file.Exists(indexGlobalManifestFile))
                {
                    _file.Copy(indexGlobalManifestFile, indexGlobalManifestTargetFile);
                }

                var vservCommonTargetFile = Path.Combine(_prepareArchiveDirectory, "Database\\VservCommon.mdf");
                if (_file.Exists(vservCommonFile))
                {
                    _file.Copy(vservCommonFile, vservCommonTargetFile);
                }

                // These are the staged paths that get added to the archive.
                var archiveFiles = new List<string>
                {
                    Path.Combine(_prepareArchiveDirectory, "Database"),
                    Path.Combine(_prepareArchiveDirectory, "Vsign\\DB"),
                    Path.Combine(_prepareArchiveDirectory, "Attach_Files"),
                    indexOtgoManifestTargetFile,
                    indexGlobalManifestTargetFile
                };

                // Progress baseline of 8 percent. With SQL Server enabled it becomes 8 + 9 + 1 =
                // 18, the starting point used when the archive progress is scaled.
                var progressCount = 8;
                string sqlServerBackupFile = null;
                if (_sqlServerBackup.Enabled)
                {
                    Logger.LogInformation("Backup sql server shopMaster");
                    FireBackupProgress(new BackupEventArgs(progressCount, StringResources.BackupSqlServer));
                    // A null result means the SQL backup failed; the error is reported, the
                    // service is restarted when configured, and no archive is written.
                    sqlServerBackupFile = _sqlServerBackup.Backup();
                    if (sqlServerBackupFile != null)
                    {
                        archiveFiles.Add(sqlServerBackupFile);
                    }
                    else
                    {
                        FireBackupError(new BackupErrorEventArgs(BackupOperation.Backup, "Unable to back up the SQL Server database, make sure VserverService-Full is running and try again."));
                        if (StartServiceAfterBackup)
                        {
                            FireBackupProgress(new BackupEventArgs(93, StringResources.StartService));
                            StartService();
                        }

                        return;
                    }

                    progressCount = progressCount + 9;
                    FireBackupProgress(new BackupEventArgs(progressCount, StringResources.BackupSqlServer));
                    var sqlConnectionStringBackupFile = _sqlConnectionStringBackup.Backup();
                    // The connection-string backup is staged and archived only when that file
                    // exists.
                    if (_file.Exists(sqlConnectionStringBackupFile))
                    {
                        var backupFileName = Path.Combine(_prepareArchiveDirectory, Path.GetFileName(sqlConnectionStringBackupFile));
                        _file.Copy(sqlConnectionStringBackupFile, backupFileName);
                        archiveFiles.Add(backupFileName);
                    }

                    progressCount++;
                }
                else
                {
                    // Without SQL Server, the process waits five seconds and then copies both
                    // database files into staging so they are archived as plain files.
                    Logger.LogInformation("Backup file information");
                    Thread.Sleep(TimeSpan.FromSeconds(5));
                    var vservCommonbackupFile = Path.Combine(_prepareArchiveDirectory, "Database\\VservCommon.mdf");
                    var shopMasterBackupFile = Path.Combine(_prepareArchiveDirectory, "Database\\ShopMaster.mdf");
                    _file.Copy(vservCommonFile, vservCommonbackupFile);
                    _file.Copy(shopMasterFile, shopMasterBackupFile);
                    archiveFiles.Add(vservCommonbackupFile);
                    archiveFiles.Add(shopMasterBackupFile);
                }

                // Reports 8 percent without SQL Server or 18 percent with it.
                FireBackupProgress(new BackupEventArgs(progressCount, StringResources.ReadingFiles));
                Disk.SafeCreateDirectory(Path.GetDirectoryName(backupParam.BackupFile));
                // The service is restarted before zipping; the archive step reads the staged
                // copies and the depot list.
                if (StartServiceAfterBackup)
                {
                    FireBackupProgress(new BackupEventArgs(93, StringResources.StartService));
                    StartService();
                }

                Logger.LogInformation("Copy Sql File");
                // The staging folder is passed as the base for the entries built from the staged
                // paths.
                var archiveZipEntries = archiveFiles.ToZipEntries(_prepareArchiveDirectory);

                // Merging the lists lets a single ArchiveFiles call write the depot and staged
                // files into one archive.
                foreach (var zipEntry in archiveZipEntries)
                {
                    depotFiles.Add(zipEntry);
                }

                Logger.LogInformation("ZipService.ArchiveFiles");
                IZipService zipService = new ZipService();
                // The Progress<T> is created on a worker thread that has no synchronization
                // context, so its callbacks are queued to the thread pool instead of running
                // inline.
                zipService.ArchiveFiles(depotFiles, backupParam.BackupFile, new Progress<AsyncRequestProgress>(ZipService_ArchiveFilesProgress));

                Logger.LogInformation("Clean Temporary Archive Directory");
                // The staging folder is emptied once the archive has been written.
                Disk.DeleteAllFiles(_prepareArchiveDirectory, true);

                Logger.LogInformation("DeleteTemporaryFile");
                // Remove the SQL Server backup file that was packed into the archive;
                // sqlServerBackupFile stays null when SQL Server backup is disabled.
                Disk.SafeDelete(sqlServerBackupFile);

                FireBackupProgress(new BackupEventArgs(92, StringResources.SaveBackupInfo));
                // Must run after the archive exists, because the recorded entry reads the archive
                // file's length.
                AddBackupToDatabase(backupParam);

                Logger.LogInformation("Backup Completed");
                FireBackupProgress(new BackupEventArgs(100, StringResources.BackupComplete));
                // Raises BackupDone, which also writes a successful status file.
                FireBackupDone(new BackupDoneEventArgs(BackupOperation.Backup));
            }
            catch (Exception e)
            {
                // Any failure is logged and reported; FireBackupError also writes a failed status
                // file. The restart attempt has its own try so that a start failure is only logged
                // and the finally block still runs.
                Logger.LogError(e, "Backup");
                FireBackupError(new BackupErrorEventArgs(BackupOperation.Backup, e.Message));
                try
                {
                    if (StartServiceAfterBackup)
                    {
                        FireBackupProgress(new BackupEventArgs(93, StringResources.StartService));
                        StartService();
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Backup");
                }
            }
            finally
            {
                using (TimedLock.Lock(ThreadLock))
                {
                    // Clears the busy flag on every exit path, including the early returns.
                    State.Status = BackupStatus.Ready;
                }
            }
        }

        public void RestoreAsync(IList<string> srcFiles)
        {
            // Same silent busy check as BackupAsync; Restore checks the flag again under the lock.
            using (TimedLock.Lock(ThreadLock))
            {
                if (State.Status == BackupStatus.InProgress)
                {
                    return;
                }
            }

            // The list of archive paths goes to the thread as the Start argument.
            _backupBizThread = new Thread(x => Restore((IList<string>) x)) {Name = "VFCPBU", IsBackground = true};
            _backupBizThread.Start(srcFiles);
        }

        /// <summary>
        /// Order matters: stop the service, delete the current data, extract every archive, restore
        /// SQL Server and the connection string, then start the service.
        /// </summary>
        public void Restore(IList<string> srcFiles)
        {
            try
            {
                using (TimedLock.Lock(ThreadLock))
                {
                    if (State.Status == BackupStatus.InProgress)
                    {
                        throw new BackupException(StringResources.Message_BackupBusy);
                    }

                    State.Status = BackupStatus.InProgress;
                    State.Clear();
                    State.Add(new BackupProgress {IsStart = true, Message = "StopService"});
                }

                Logger.LogInformation("Import");
                FireBackupProgress(new BackupEventArgs(0, StringResources.StopService));
                StopService();

                FireBackupProgress(new BackupEventArgs(8, StringResources.DeleteFiles));
                // Pauses five seconds after the stop before any file is deleted.
                Thread.Sleep(TimeSpan.FromSeconds(5));

                var productLocation = _windowsInstaller.GetInstallLocation(Constants.ProductId);
                // Existing data is removed first, so the install folder holds only what the
                // archives bring back.
                DeleteDataFile(productLocation);

                // Archives are extracted in list order into the install location, each by a new
                // ZipService.
                foreach (var srcFile in srcFiles)
                {
                    IZipService zipService = new ZipService();
                    zipService.ExtractToDirectory(srcFile, productLocation, new Progress<AsyncRequestProgress>(ZipService_ExtractToDirectoryProgress));
                }

                var dstDatabaseBackupFile = Path.Combine(productLocation, Constants.BACKUP_DATABASE_FILENAME);
                // The SQL Server backup is present only when the archive holds it. After it is
                // loaded into SQL Server it is deleted so it does not stay in the install folder.
                if (File.Exists(dstDatabaseBackupFile))
                {
                    FireBackupProgress(new BackupEventArgs(72, StringResources.RestoreSqlServer));
                    _sqlServerBackup.Restore(dstDatabaseBackupFile);
                    File.Delete(dstDatabaseBackupFile);
                }

                // The connection-string restore and the delete run whatever the archives
                // contained.
                var dstSqlConnectionStringFile = Path.Combine(productLocation, Constants.SQL_CONNECTION_STRING_FILE_NAME);
                FireBackupProgress(new BackupEventArgs(88, StringResources.RestoreSqlServer));
                _sqlConnectionStringBackup.Restore(dstSqlConnectionStringFile);
                File.Delete(dstSqlConnectionStringFile);

                FireBackupProgress(new BackupEventArgs(92, StringResources.StartService));
                // Restore always starts the service; StartServiceAfterBackup is not consulted
                // here.
                StartService();
                FireBackupProgress(new BackupEventArgs(100, StringResources.RestoreComplete));
                FireBackupDone(new BackupDoneEventArgs(BackupOperation.Restore));

                Logger.LogInformation("Restore Completed");
            }
            catch (ServiceControllerStartFailedException e)
            {
                // This exception type is reported with its own message and no further start
                // attempt. It is listed before the general catch so that it is matched first.
                Logger.LogError(e, "Restore");
                FireBackupError(new BackupErrorEventArgs(BackupOperation.Restore, StringResources.RestoreCompleteWithServicesStartFailed));
            }
            catch (Exception e)
            {
                // Any other failure is reported with its message, and a start is attempted; a
                // failure of that start is only logged.
                Logger.LogError(e, "Restore");
                FireBackupError(new BackupErrorEventArgs(BackupOperation.Restore, e.Message));
                try
                {
                    StartService();
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Restore");
                }
            }
            finally
            {
                using (TimedLock.Lock(ThreadLock))
                {
                    State.Status = BackupStatus.Ready;
                }
            }
        }

        public void Cancel()
        {
            // On .NET Framework, Abort raises ThreadAbortException in the worker, so that worker's
            // catch block reports an error and its finally block runs.
            if (_backupBizThread != null && _backupBizThread.IsAlive)
            {
                _backupBizThread.Abort();
            }

            using (TimedLock.Lock(ThreadLock))
            {
                // Forces the ready state and adds a start marker whether a backup or a restore was
                // cancelled.
                State.Status = BackupStatus.Ready;
                State.Add(new BackupProgress {IsStart = true, Message = "Backup"});
            }
        }

        public Status GetBackupStatus()
        {
            try
            {
                // Holding the lock keeps this read from overlapping a status write in
                // FireBackupError or FireBackupDone. Only backups write that file.
                using (TimedLock.Lock(ThreadLock))
                {
                    if (File.Exists(Constants.StatusXmlFile))
                    {
                        return Constants.StatusXmlFile.FromXmlFile<Status>();
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Read Status File fail");
            }

            // A missing or unreadable status file is reported as a successful backup at the
            // current UTC time.
            return new Status {IsSuccessful = true, BackupTime = DateTime.UtcNow};
        }

        public BackupState GetState()
        {
            using (TimedLock.Lock(ThreadLock))
            {
                // Returns a copy and then empties the log, so each call yields only the items
                // added since the previous call; two pollers would split the items between them.
                var backupState = State.Clone();
                State.Clear();
                return backupState;
            }
        }

        public bool HasLicense()
        {
            // Defers the license check to the shared utility.
            return Utils.HasFullBackupLicense();
        }

        #endregion public functions

        #region private functions

        /// <summary>
        /// Records a finished backup twice: as an XML file beside the archive, named after the
        /// archive path plus the info extension, and through the restore DAO.
        /// </summary>
        private void AddBackupToDatabase(BackupParam backupParam)
        {
            var restoreEntry = new RestoreEntity
            {
                IsFullBackup = backupParam.IsFullBackup,
                Date = DateTime.UtcNow,
                FullBackupFile = backupParam.FullBackupFile,
                Destination = backupParam.BackupFile,
                Size = new FileInfo(backupParam.BackupFile).Length,
                Status = RestoreStatus.Ready
            };
            var targetFile = restoreEntry.Destination + Constants.BackupInfoExtension;
            restoreEntry.ToXmlFile(targetFile);
            _restoreDao.Save(restoreEntry);
        }

        private void ZipService_ArchiveFilesProgress(AsyncRequestProgress pr)
        {
            if (pr.Status == AsyncRequestStatus.Running)
            {
                // Running reports are expected to be InProgressAsyncRequestProgress; the cast
                // throws for any other type.
                var progressReport = (InProgressAsyncRequestProgress) pr;

                var progressMsg = StringResources.PreparingProcessFile;

                // Without a file name the generic preparing message is shown; otherwise the
                // message carries the file name and its formatted size.
                if (!string.IsNullOrWhiteSpace(progressReport.FileName))
                {
                    progressMsg = string.Format(StringResources.ProcessFiles, progressReport.FileName, progressReport.FileSize.FormatSize());
                }

                var total = pr.Total;
                // A zero total is treated as 1 so that the division below cannot divide by zero.
                if (pr.Total == 0)
                {
                    total = 1;
                }

                int backupProgressCurrent;
                // Integer arithmetic. For example, Current 50 of Total 200 gives 18 + 3700 / 200 =
                // 36 with SQL Server, or 8 + 4200 / 200 = 29 without it.
                if (_sqlServerBackup.Enabled)
                {
                    // Current is scaled before the division, so the bar moves from 18 to 92 with
                    // the files.
                    backupProgressCurrent = 18 + pr.Current * 74 / total;
                }
                else
                {
                    // The range here is 8..92 because no SQL steps came first.
                    backupProgressCurrent = 8 + pr.Current * 84 / total;
                }

                Logger.LogInformation("ProgrammingProgress==={FileName}", progressReport.FileName);
                FireBackupProgress(new BackupEventArgs(backupProgressCurrent, progressMsg));
            }
            else if (pr.Status == AsyncRequestStatus.Completed || pr.Status == AsyncRequestStatus.Faulted)

            {
                var total = pr.Total;
                if (pr.Total == 0)
                {
                    total = 1;
                }

                int backupProgressCurrent;
                if (_sqlServerBackup.Enabled)
                {
                    backupProgressCurrent = 18 + pr.Current * 74 / total;
                }
                else
                {
                    backupProgressCurrent = 8 + pr.Current * 84 / total;
                }

                FireBackupProgress(new BackupEventArgs(backupProgressCurrent, null));
            }
        }

        private void ZipService_ExtractToDirectoryProgress(AsyncRequestProgress pr)
        {
            if (pr.Status == AsyncRequestStatus.Running)
            {
                // Running reports show the file name and size, but the percentage is sent as 0.
                var progressReport = (InProgressAsyncRequestProgress) pr;
                if (!string.IsNullOrWhiteSpace(progressReport.FileName))
                {
                    var restoreMsg = string.Format(StringResources.RestoreFiles, progressReport.FileName, progressReport.FileSize.FormatSize());
                    FireBackupProgress(new BackupEventArgs(0, restoreMsg));
                }
            }
            else if (pr.Status == AsyncRequestStatus.Completed)
            {
                var total = pr.Total;
                if (pr.Total == 0)
                {
                    total = 1;
                }

                // Restore maps extraction onto 8..92, between the delete step at 8 and the
                // database restore at 72.
                var restoreProgressCurrent = 8 + pr.Current * 84 / total;

                FireBackupProgress(new BackupEventArgs(restoreProgressCurrent, null));
            }
        }

        /// <summary>
        /// Subscribers run first, on the calling thread and outside the lock; if one throws, the
        /// item is not logged and no status file is written.
        /// </summary>
        private void FireBackupError(BackupErrorEventArgs args)
        {
            _oBackupError?.Invoke(this, args);
            using (TimedLock.Lock(ThreadLock))
            {
                var progressItem = new BackupProgress {IsError = true, Message = args.Message};
                State.Add(progressItem);

                if (args.Operation == BackupOperation.Backup)
                {
                    // Only backup errors overwrite the status file that GetBackupStatus reads;
                    // restore errors leave it unchanged.
                    new Status {IsSuccessful = false, BackupTime = DateTime.UtcNow}.ToXmlFile(Constants.StatusXmlFile);
                }
            }
        }

        private void FireBackupProgress(BackupEventArgs args)
        {
            // Every report is also appended to State, which keeps growing until GetState empties
            // it.
            _oBackupProgress?.Invoke(this, args);
            using (TimedLock.Lock(ThreadLock))
            {
                var progressItem = new BackupProgress {Percentage = args.Percent, Message = args.Message};
                State.Add(progressItem);
            }
        }

        private void FireBackupDone(BackupDoneEventArgs args)
        {
            _oBackupDone?.Invoke(this, args);
            using (TimedLock.Lock(ThreadLock))
            {
                // The completion marker carries no percentage; only a finished backup writes a
                // successful status file.
                var progressItem = new BackupProgress {IsComplete = true};
                State.Add(progressItem);

                if (args.Operation == BackupOperation.Backup)
                {
                    new Status {IsSuccessful = true, BackupTime = DateTime.UtcNow}.ToXmlFile(Constants.StatusXmlFile);
                }
            }
        }

        /// <summary>
        /// Removes the files and folder contents that a backup archive brings back, so extraction
        /// starts from empty locations.
        /// </summary>
        private static void DeleteDataFile(string productLocation)
        {
            var dstVservCommon = Path.Combine(productLocation, "Database\\VservCommon.mdf");
            var dstShopMaster = Path.Combine(productLocation, "Database\\ShopMaster.mdf");
            var dstRuntimeDataFolder = Path.Combine(productLocation, "Database");
            var dstDepotFolder = Path.Combine(productLocation, "Depot");
            var dstIndexDataFolder = Path.Combine(productLocation, "Vsign\\DB");
            var dstIndexOtgoManifestFile = Path.Combine(productLocation, "Vsign\\Otgo\\manifest.vos");
            var dstIndexGlobalManifestFile = Path.Combine(productLocation, "Vsign\\GLOBAL\\global-manifest.vos");
            var dstAVFolder = Path.Combine(productLocation, "Attach_Files");

            Disk.SafeDelete(dstVservCommon);
            Disk.SafeDelete(dstShopMaster);
            Disk.DeleteAllFiles(dstDepotFolder, false);
            Disk.DeleteAllFiles(dstRuntimeDataFolder, false);
            Disk.DeleteAllFiles(dstIndexDataFolder, false);
            Disk.SafeDelete(dstIndexOtgoManifestFile);
            Disk.DeleteAllFiles(dstAVFolder, false);

            Disk.SafeDelete(dstIndexGlobalManifestFile);
        }

        private static void StopService()
        {
            // The service name is formed by putting ProductBaseName in place of the [?] marker;
            // the controller is disposed after the call.
            using (IServiceController controller = new ServiceController("VserverService-[?]".Replace("[?]", StringResources.ProductBaseName)))
            {
                controller.Stop();
            }
        }

        private static void StartService()
        {
            using (IServiceController controller = new ServiceController("VserverService-[?]".Replace("[?]", StringResources.ProductBaseName)))
            {
                controller.Start();
            }
        }

        #endregion private functions

        /// <summary>
        /// Returning null gives the remoting lease no expiry, so the remote object stays reachable
        /// for as long as the process runs.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #region static Constructor

        static BackupBiz()
        {
            // The logger category is this class, found through reflection on the running static
            // constructor.
            Logger = AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);
            State = new BackupState();
            ThreadLock = new object();
        }

        #endregion
    }
}
