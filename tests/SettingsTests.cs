/*
 * Checks the settings DAOs and connection-string helpers against product configs written by
 * Product.Connection. Covered are the backup settings defaults and how they merge with the product
 * config, restore settings that hold the password encrypted, the config reader rejecting LocalDB
 * and other types and keeping a copy when it writes, and SqlConnectionStringBackup falling back to
 * LocalDB. Each test builds its own Product, so no config or settings file exists at its start.
 */
using System.Data.SqlClient;
using System.IO;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Json;
using PELDEBEX.Utils.Win32;
using Xunit;

namespace PELDEBEX.ServerCluster.Personal.Backup.Tests
{
    public class SettingsTests
    {
        private const string RemoteServer = "Data Source=dbhost\\SQL;Initial Catalog=Shop;User ID=sa;Password=p@ss";

        /// <summary>
        /// Each call builds a new config reader, and the tests call it again after rewriting the
        /// config file.
        /// </summary>
        private static InfoFloServiceConfig ServiceConfig() => new InfoFloServiceConfig(new WindowsInstaller());

        [Fact]
        public void BackupSettingsDefaultWithoutAProductConfigOrWithAFileThatDoesNotParse()
        {
            using (var product = new Product())
            {
                var file = product.File("backup.json");
                var dao = new BackupConfigurationDao(ServiceConfig(), file);
                var defaults = dao.Get();
                // Without a product config the defaults are a forced full backup, a local database
                // and six differentials.
                Assert.True(defaults.ForceFullBackup && defaults.IsLocalDB);
                Assert.Equal(6, defaults.MaximumDifferential);

                // A file that does not parse gives the same defaults instead of an exception.
                File.WriteAllText(file, "{ not json");
                var broken = dao.Get();
                Assert.True(broken.ForceFullBackup && broken.IsLocalDB);
                Assert.Equal(6, broken.MaximumDifferential);
            }
        }

        [Fact]
        public void BackupSettingsTakeTheServerFromTheProductConfigAndTheRestFromTheSavedFile()
        {
            using (var product = new Product())
            {
                product.Connection("SqlServer", RemoteServer);
                var dao = new BackupConfigurationDao(ServiceConfig(), product.File("backup.json"));
                dao.Save(new BackupConfiguration {ForceFullBackup = false, MaximumDifferential = 2, TargetDir = "/backups", Server = "other", Password = "old"});

                var settings = dao.Get();
                Assert.False(settings.IsLocalDB);
                // Server, database, user and password come from the product config and override
                // the saved "other" and "old", while TargetDir, ForceFullBackup and
                // MaximumDifferential come from the saved file.
                Assert.Equal(new[] {"dbhost\\SQL", "Shop", "sa", "p@ss", "/backups"},
                    new[] {settings.Server, settings.DatabaseName, settings.Username, settings.Password, settings.TargetDir});
                Assert.False(settings.ForceFullBackup);
                Assert.Equal(2, settings.MaximumDifferential);
            }
        }

        [Fact]
        public void RestoreSettingsKeepTheHostPasswordEncryptedAndASavedFileWins()
        {
            using (var product = new Product())
            {
                var file = product.File("restore.json");
                var dao = new RestoreConfigurationDao(ServiceConfig(), file);
                // Without a product config the restore settings give the default local server,
                // user sa and no password.
                Assert.Equal(new[] {".\\InfoFLO_DB", "sa", null}, new[] {dao.Get().Server, dao.Get().Username, dao.Get().Password});

                product.Connection("SqlServer", RemoteServer);
                var settings = dao.Get();
                // The password from the product config is held encrypted, yet ConnectionString
                // decrypts it back to "p@ss".
                Assert.NotEqual("p@ss", settings.Password);
                var restoreConnection = new SqlConnectionStringBuilder(settings.ConnectionString);
                Assert.Equal(new[] {"dbhost\\SQL", "sa", "p@ss"}, new[] {restoreConnection.DataSource, restoreConnection.UserID, restoreConnection.Password});

                settings.Server = "saved";
                dao.Save(settings);
                // The saved file never holds the plain password, and on the next Get the saved
                // server wins over the product config.
                Assert.DoesNotContain("p@ss", File.ReadAllText(file));
                Assert.Equal("saved", dao.Get().Server);
            }
        }

        [Fact]
        public void ProductConfigGivesNoConnectionForLocalDbOrAnotherTypeAndKeepsACopyWhenWritten()
        {
            using (var product = new Product())
            {
                // A SqlServer type whose data source is LocalDB gives null, and so does a LocalDB
                // type even with a remote server string.
                product.Connection("SqlServer", "Data Source=(LocalDB)\\v11.0;Initial Catalog=Shop");
                Assert.Null(ServiceConfig().GetSqlServerConnectionString());
                product.Connection("LocalDB", RemoteServer);
                Assert.Null(ServiceConfig().GetSqlServerConnectionString());

                var old = File.ReadAllText(product.ConfigFile);
                ServiceConfig().WriteSqlServerConnectionString(RemoteServer);
                Assert.Contains(RemoteServer, File.ReadAllText(product.ConfigFile));
                // Writing leaves the previous config byte for byte in "VserverService.exe
                // (1).config".
                Assert.Equal(old, File.ReadAllText(product.File("VserverService.exe (1).config")));
            }
        }

        [Fact]
        public void ConnectionStringBackupWritesOnlyAStringThatExistsAndFallsBackToLocalDb()
        {
            using (var product = new Product())
            {
                var backup = new SqlConnectionStringBackup(ServiceConfig(), new RestoreConfigurationDao(ServiceConfig(), product.File("restore.json")));
                // Deleting first clears any file left at this path, so the next assertion shows
                // that Backup writes nothing without a SQL Server connection.
                Disk.SafeDelete(backup.Backup());
                Assert.False(File.Exists(backup.Backup()));
                Assert.StartsWith("Data Source=(LocalDB)", backup.GetConnectionString());

                product.Connection("SqlServer", "Data Source=" + Constants.SQL_SERVER_NAME + "\\SQL;Initial Catalog=Shop");
                // A data source on the Constants.SQL_SERVER_NAME machine also falls back to
                // LocalDB.
                Assert.StartsWith("Data Source=(LocalDB)", backup.GetConnectionString());

                product.Connection("SqlServer", RemoteServer);
                Assert.Equal(RemoteServer, backup.GetConnectionString());
                // A remote server string is returned as it is and written verbatim, and the file
                // is deleted afterwards so later tests start without it.
                Assert.Equal(RemoteServer, File.ReadAllText(backup.Backup()));
                Disk.SafeDelete(backup.Backup());
            }
        }
    }
}
