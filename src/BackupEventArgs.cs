/*
 * Event data for backup and restore runs: BackupEventArgs carries a progress percent and message,
 * BackupErrorEventArgs carries an error message tagged with the operation it came from, and
 * BackupDoneEventArgs carries only the operation that finished.
 */
using System;

namespace PELDEBEX.ServerCluster.Personal.Backup
{
    public enum BackupOperation
    {
        Backup,
        Restore
    }

    /// <summary>
    /// Serializable lets these values be copied across the .NET Remoting channel on which Program
    /// publishes BackupBiz.
    /// </summary>
    [Serializable]
    public class BackupEventArgs : EventArgs
    {
        /// <summary>
        /// Percent is stored as given, so nothing keeps it within 0 to 100.
        /// </summary>
        public BackupEventArgs(int percent, string message)
        {
            Percent = percent;
            Message = message;
        }

        public int Percent { get; }

        public string Message { get; }
    }

    [Serializable]
    public class BackupErrorEventArgs : EventArgs
    {
        public BackupErrorEventArgs(BackupOperation operation, string message)
        {
            Operation = operation;
            Message = message;
        }

        public BackupOperation Operation { get; }

        public string Message { get; }
    }

    [Serializable]
    public class BackupDoneEventArgs : EventArgs
    {
        public BackupDoneEventArgs(BackupOperation operation)
        {
            Operation = operation;
        }

        public BackupOperation Operation { get; }
    }
}
