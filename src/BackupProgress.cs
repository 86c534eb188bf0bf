/*
 * A settable progress snapshot with start, error and complete flags plus a percentage and a
 * message.
 */
using System;

namespace PELDEBEX.ServerCluster.Personal.Backup
{
    [Serializable]
    public class BackupProgress
    {
        public bool IsStart { get; set; }

        public bool IsError { get; set; }

        public bool IsComplete { get; set; }

        public int Percentage { get; set; }

        public string Message { get; set; }
    }
}
