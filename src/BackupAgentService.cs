/*
 * Gives the backup folder as a subfolder of the Windows directory and deletes files through a
 * shared disk helper.
 */
using System.IO;

using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Personal.Backup
{
    public class BackupAgentService : IBackupAgentService
    {
        public string GetBackupPath()
        {
            var windowsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
            // For example, a Windows folder of C:\Windows gives C:\Windows\Backup.
            return Path.Combine(windowsPath, "Backup");
        }

        public void Delete(string filename)
        {
            Disk.SafeDelete(filename);
        }
    }
}
