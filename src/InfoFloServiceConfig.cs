/*
 * Reads and updates the database settings in the installed service's XML config file, and checks
 * the license service's config for an SQL Server license. Both files are found through the
 * product's install location from IWindowsInstaller. GetSqlServerConnectionString returns a
 * connection string only for a full SQL Server setup. WriteSqlServerConnectionString copies the
 * config aside, then stores a new SqlServer connection and blanks the LocalDB executable path.
 */
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Xml;
using Microsoft.Extensions.Logging;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Win32;

namespace PELDEBEX.ServerCluster.Personal.Backup
{
    public class InfoFloServiceConfig : IInfoFloServiceConfig
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        private readonly IWindowsInstaller _windowsInstaller;
        public InfoFloServiceConfig(IWindowsInstaller windowsInstaller)
        {
            _windowsInstaller = windowsInstaller;
        }
        public string GetSqlServerConnectionString()
        {
            var serviceConfigFile = ServiceConfigFile();
            if (File.Exists(serviceConfigFile))
            {
                var configXmlDoc = new XmlDocument();
                configXmlDoc.Load(serviceConfigFile);
                var appSettingsNode = configXmlDoc.SelectSingleNode("descendant::configuration/appSettings");
                // Both values are read as attributes of the appSettings element itself, not from
                // add child entries.
                var connectionType = (appSettingsNode as XmlElement)?.GetAttribute("connectionType");
                var connectionString = (appSettingsNode as XmlElement)?.GetAttribute("connectionString");
                var connectionBuilder = new SqlConnectionStringBuilder(connectionString);
                // The LocalDB test comes first, so a LocalDB string gives null even when its type
                // says SqlServer; for example, Data Source=(localdb)\MSSQLLocalDB returns null, as
                // do a missing file and any other connectionType.
                if (connectionBuilder.DataSource.IndexOf("(LOCALDB)\\", System.StringComparison.OrdinalIgnoreCase) > -1)
                {
                    return null;
                }

                if (string.Compare(connectionType, "SqlServer", System.StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return connectionString;
                }
            }

            return null;
        }

        public void WriteSqlServerConnectionString(string connectionString)
        {
            var serviceConfig = ServiceConfigFile();
            // The copy is made before the write, and File.Copy throws if the config file is
            // missing, so in that case nothing is written.
            BackupExistingServiceConfig(serviceConfig);
            WriteToConfigFile(serviceConfig, connectionString);
        }

        public bool HasSqlLicense()
        {
            var licenseConfigFile = Path.Combine(_windowsInstaller.GetInstallLocation(Constants.ProductId), "InfoFLO.LicenseService.WindowsService.exe.config");
            if (File.Exists(licenseConfigFile))
            {
                var configXmlDoc = new XmlDocument();
                configXmlDoc.Load(licenseConfigFile);
                // Here the setting is an add child keyed licenseType, compared by its inner text
                // ignoring case; a missing file or element gives false.
                var licenceNode = configXmlDoc.SelectSingleNode("/configuration/appSettings/add[@key='licenseType']");
                if (licenceNode != null && string.Compare(licenceNode.InnerText, "SqlServer", System.StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        public string GetWindowsServicePath()
        {
            return _windowsInstaller.GetInstallLocation(Constants.ProductId);
        }

        private string ServiceConfigFile()
        {
            // The read and the write paths both use this location, so they act on the same file.
            return Path.Combine(_windowsInstaller.GetInstallLocation(Constants.ProductId), PELDEBEX.ServerCluster.ApplicationServices.Constant.PWS_SERVICE_EXE_NAME + ".config");
        }

        private static void BackupExistingServiceConfig(string configsFile)
        {
            Logger.LogDebug("Backing up existing service config file '{configsFile}'", configsFile);

            // Disk.AutoFilename derives the backup path from the config path and its file name,
            // and File.Copy then copies the current contents there.
            var backupConfigsFile = Disk.AutoFilename(configsFile, Path.GetFileName(configsFile));
            Logger.LogDebug("Backup configuration file path: '{backupConfigsFile}'", backupConfigsFile);
            File.Copy(configsFile, backupConfigsFile);
        }

        private static void WriteToConfigFile(string configsFile, string connectionString)
        {
            var configXmlDoc = new XmlDocument();
            configXmlDoc.Load(configsFile);
            // Sets the connection type to "SqlServer" together with the new string.
            UpdateServiceConfigWithLicense(configXmlDoc, "SqlServer", connectionString);
            UpdateServiceConfigRemoveLocalDb(configXmlDoc);
            configXmlDoc.Save(configsFile);
        }

        private static void UpdateServiceConfigWithLicense(XmlNode configXmlDoc, string connectionType, string connectionString)
        {
            var appSettingsNode = configXmlDoc.SelectSingleNode("descendant::configuration/appSettings");
            // If appSettings is missing or is not an element, this step changes nothing.
            if (appSettingsNode is XmlElement eleAppSettings)
            {
                eleAppSettings.SetAttribute("connectionType", connectionType);
                eleAppSettings.SetAttribute("connectionString", connectionString);
            }
        }

        private static void UpdateServiceConfigRemoveLocalDb(XmlNode configXmlDoc)
        {
            var localDbNode = configXmlDoc.SelectSingleNode("descendant::configuration/localDbConfig");
            // Only the ExecutablePath attribute is emptied; the localDbConfig element stays in the
            // file.
            if (localDbNode != null)
            {
                ((XmlElement)localDbNode).SetAttribute("ExecutablePath", "");
            }
        }
    }
}
