/*
 * Keeps a backup status together with a list of progress entries that Add appends to and Clear
 * empties, while Clone takes a snapshot of both.
 */
using System;
using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Personal.Backup
{
    /// <summary>
    /// The busy flag and the progress entries queued since the last read.
    /// </summary>
    [Serializable]
    public class BackupState
    {
        public BackupStatus Status { get; set; }

        public List<BackupProgress> Progresses { get; private set; } = new List<BackupProgress>();

        public void Add(BackupProgress backupProgress)
        {
            Progresses.Add(backupProgress);
        }

        public void Clear()
        {
            Progresses.Clear();
        }

        public BackupState Clone()
        {
            // A new list is built here, so a later Add or Clear on this state leaves the clone's
            // list unchanged; the entries themselves are shared, not copied.
            return new BackupState {Status = Status, Progresses = new List<BackupProgress>(Progresses)};
        }
    }
}
