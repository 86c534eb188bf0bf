/*
 * A serializable exception that carries only a message and no inner exception.
 */
using System;

namespace PELDEBEX.ServerCluster.Personal.Backup
{
    [Serializable]
    public class BackupException : Exception
    {
        public BackupException(string message)
            : base(message)
        {
        }
    }
}
