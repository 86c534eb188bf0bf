/*
 * Declares SQL Server backup, restore from a backup file, and an Enabled flag.
 */
namespace PELDEBEX.ServerCluster.Personal.Backup
{
    public interface ISqlServerBackUp
    {
        bool Enabled { get; }

        string Backup();

        void Restore(string backupFile);
    }
}
