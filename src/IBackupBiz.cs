/*
 * Backup and restore operations, each as a direct call and an Async variant. Three events report
 * progress, errors and completion, and the interface adds cancellation plus queries for status,
 * state and licence. BackupAsync takes a BackupConfiguration, while Backup takes a BackupParam.
 */
using System;
using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Personal.Backup
{
    /// <summary>
    /// The backup and restore operations offered to the UI.
    /// </summary>
    public interface IBackupBiz
    {
        event EventHandler<BackupErrorEventArgs> BackupError;

        event EventHandler<BackupEventArgs> BackupProgress;

        event EventHandler<BackupDoneEventArgs> BackupDone;

        /// <summary>
        /// Write-only, so callers can set this flag but cannot read it back.
        /// </summary>
        bool StartServiceAfterBackup { set; }

        void BackupAsync(BackupConfiguration backupConfiguration);

        void Backup(BackupParam backupParam);

        void RestoreAsync(IList<string> srcFiles);

        void Restore(IList<string> srcFiles);

        void Cancel();

        Status GetBackupStatus();

        BackupState GetState();

        bool HasLicense();
    }
}
