/*
 * Two states, with Ready as the enum's default value.
 */
namespace PELDEBEX.ServerCluster.Personal.Backup
{
    public enum BackupStatus
    {
        Ready,
        InProgress
    }
}
