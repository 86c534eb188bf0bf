/*
 * Tests RestoreDao over a JSON file in a temporary Product folder: replacing a point by its
 * destination, removing a point, keeping a file it cannot parse, marking availability on load, and
 * finding the latest full backup and a differential count. The checks read through a new
 * RestoreDao over the same file, so they see what was written to disk.
 */
using System;
using System.IO;
using PELDEBEX.Utils.Common;
using Xunit;

namespace PELDEBEX.ServerCluster.Personal.Backup.Tests
{
    public class RestoreDaoTests
    {
        [Fact]
        public void SaveReplacesByDestinationInAnyCaseRemoveDeletesAndAnUnreadableFileIsNotOverwritten()
        {
            using (var temp = new Product())
            {
                var file = temp.File("points.json");
                var dao = new RestoreDao(file, new FileService());
                dao.Save(new RestoreEntity {IsFullBackup = true, Destination = temp.File("a.zip"), Size = 1});
                // The second destination differs from the first only in case, and the test expects
                // it to replace the first, leaving one point with Size 2.
                dao.Save(new RestoreEntity {IsFullBackup = true, Destination = temp.File("A.ZIP"), Size = 2});

                Assert.Equal(2, Assert.Single(new RestoreDao(file, new FileService()).LoadAll()).Size);

                dao.Remove(dao.LoadAll()[0]);
                Assert.Empty(new RestoreDao(file, new FileService()).LoadAll());

                // The file now holds a point but no longer parses: LoadAll gives an empty list,
                // Save throws, and "kept.zip" is still in the file, so the stored points are not
                // overwritten with an empty list.
                File.WriteAllText(file, "[{\"Destination\": \"kept.zip\"}, unreadable");
                var unreadable = new RestoreDao(file, new FileService());
                Assert.Empty(unreadable.LoadAll());
                Assert.ThrowsAny<Exception>(() => unreadable.Save(new RestoreEntity {Destination = temp.File("b.zip")}));
                Assert.Contains("kept.zip", File.ReadAllText(file));
            }
        }

        [Fact]
        public void LoadAllMarksAvailabilityAndFindsTheLatestFullBackupAndItsDifferentials()
        {
            using (var temp = new Product())
            {
                var file = temp.File("points.json");
                var day = new DateTime(2026, 1, 1);
                var dao = new RestoreDao(file, new FileService());
                // Destinations given content exist on disk; gone.zip is only a path and is never
                // written.
                dao.Save(new RestoreEntity {IsFullBackup = true, Date = day, Destination = temp.File("old.zip", "x")});
                dao.Save(new RestoreEntity {IsFullBackup = true, Date = day.AddDays(2), Destination = temp.File("full.zip", "x")});
                dao.Save(new RestoreEntity {IsFullBackup = true, Date = day.AddDays(1), Destination = temp.File("gone.zip")});
                dao.Save(new RestoreEntity {Date = day.AddDays(1.5), Destination = temp.File("d0.zip", "x"), FullBackupFile = temp.File("old.zip")});
                dao.Save(new RestoreEntity {Date = day.AddDays(3), Destination = temp.File("d1.zip", "x"), FullBackupFile = temp.File("full.zip")});
                dao.Save(new RestoreEntity {Date = day.AddDays(4), Destination = temp.File("d2.zip", "x"), FullBackupFile = temp.File("gone.zip")});

                var reloaded = new RestoreDao(file, new FileService());
                var points = reloaded.LoadAll();
                // Statuses follow save order: gone.zip is Destroyed because its file is missing,
                // d2 is Destroyed because its full backup is gone.zip, and d0 stays Available
                // because old.zip exists.
                Assert.Equal(new[] {RestoreStatus.Available, RestoreStatus.Available, RestoreStatus.Destroyed,
                        RestoreStatus.Available, RestoreStatus.Available, RestoreStatus.Destroyed},
                    new[] {points[0].Status, points[1].Status, points[2].Status, points[3].Status, points[4].Status, points[5].Status});
                // full.zip has the latest date of the full backups, two days after old.zip and one
                // after gone.zip.
                Assert.Equal(temp.File("full.zip"), reloaded.GetLatestFullBackup().Destination);
                Assert.Equal(2, reloaded.LoadLatestDifferialCount());
            }
        }

        [Fact]
        public void WithNoFullBackupThereIsNoLatestFullBackup()
        {
            using (var temp = new Product())
            {
                var dao = new RestoreDao(temp.File("points.json"), new FileService());
                // With no points file at all, GetLatestFullBackup gives null.
                Assert.Null(dao.GetLatestFullBackup());
            }
        }
    }
}
