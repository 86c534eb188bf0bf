/*
 * Builds a BackupBiz with null collaborators and no licence, then checks that BackupAdapter.Run
 * neither creates the target folder nor adds any progress entry to the state.
 */
using System.IO;
using PELDEBEX.Utils.Common;
using Xunit;

namespace PELDEBEX.ServerCluster.Personal.Backup.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void WithoutALicenceTheAdapterStartsNoBackup()
        {
            using (var product = new Product())
            {
                var biz = new BackupBiz(null, null, null, null, null, new FileService(), new DirectoryService());
                Assert.False(biz.HasLicense());
                biz.GetState();

                var target = product.File("target");
                new BackupAdapter(biz).Run(new BackupConfiguration {ForceFullBackup = true, TargetDir = target});
                Assert.False(Directory.Exists(target));
                Assert.Empty(biz.GetState().Progresses);
            }
        }
    }
}
