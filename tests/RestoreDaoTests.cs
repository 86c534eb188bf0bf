using System;
using System.IO;
using System.Linq;
using PELDEBEX.Utils.Common;
using Xunit;

namespace PELDEBEX.ServerCluster.Personal.Backup.Tests
{
    public class RestoreDaoTests
    {
        [Fact]
        public void SaveReplacesByDestinationInAnyCaseAndRemoveDeletes()
        {
            using (var temp = new TempFolder())
            {
                var file = temp.File("points.json");
                var dao = new RestoreDao(file, new FileService());
                dao.Save(new RestoreEntity {IsFullBackup = true, Destination = temp.File("a.zip"), Size = 1});
                dao.Save(new RestoreEntity {IsFullBackup = true, Destination = temp.File("A.ZIP"), Size = 2});

                var reloaded = new RestoreDao(file, new FileService()).LoadAll();
                Assert.Equal(2, Assert.Single(reloaded).Size);

                dao.Remove(dao.LoadAll()[0]);
                Assert.Empty(new RestoreDao(file, new FileService()).LoadAll());
            }
        }
    }
}
