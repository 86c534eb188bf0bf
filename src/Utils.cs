/*
 * Checks whether the installed product's license grants the full backup-and-restore database
 * feature, loading the license file from the install location that the Windows installer reports
 * for the product id.
 */
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.License;
using PELDEBEX.Utils.Win32;

// ReSharper disable once CheckNamespace
namespace PELDEBEX.ServerCluster.Personal.Backup
{
    public static class Utils
    {
        public static bool HasFullBackupLicense()
        {
            ILicenseFile license = new LicenseFile();
            string installLocation = new WindowsInstaller().GetInstallLocation(Constants.ProductId);
            license.LoadLicense(installLocation, Constants.BACKUP_DATABASE_NAME);
            return license.LicenseFileItem.HasFullLicense(ClientFeatureType.BackupandRestoreDatabase);
        }
    }
}
