namespace PELDEBEX.ServerCluster.Personal.Backup
{
    /// <summary>
    /// The agent on the SQL Server's machine: where the server writes its backup, and removing it.
    /// </summary>
    public interface IBackupAgentService
    {
        string GetBackupPath();

        void Delete(string filename);
    }
}
