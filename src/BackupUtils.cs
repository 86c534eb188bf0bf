/*
 * Lists and measures the files in a depot through stored procedures on the backup SQL Server
 * database. Every public method calls PrepareDatabase first. Once per instance, PrepareDatabase
 * registers the backup connection string with the Connect configuration and waits for the server
 * to answer. GetDepotFiles turns the file names returned by the procedure into zip entries for
 * files that still exist under the depot root. Both GetDepotSize overloads fall back to measuring
 * the depot directory on disk when any step fails.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Data.SqlTypes;
using Microsoft.Extensions.Logging;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Zip;
using PELDEBEX.ServerCluster.Database;

namespace PELDEBEX.ServerCluster.Personal.Backup
{

    public class BackupUtils : IBackupUtils
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        private readonly object _lock = new object();
        private readonly ISqlConnectionStringBackup _sqlConnectionStringBackup;
        private bool _initialized;
        public BackupUtils(ISqlConnectionStringBackup sqlConnectionStringBackup)
        {
            _sqlConnectionStringBackup = sqlConnectionStringBackup;
        }
        public IList<ZipEntry> GetDepotFiles(string depotRoot, DateTime dateTime)
        {
            // Earlier dates are clamped to the smallest value SQL Server's datetime type accepts,
            // because a smaller DateTime such as DateTime.MinValue cannot be sent as that type.
            if (dateTime < SqlDateTime.MinValue.Value) dateTime = SqlDateTime.MinValue.Value;
            PrepareDatabase();

            IList<string> files;

            using (var access = Database.Access.NewAccess(Database.Access.DatabaseType.MsSql))
            {
                var parameters = new Parameters();
                parameters.Add("Date", dateTime);
                files = EntityDao.LoadAll<string>(access, "usp_BackupGetDepotFile", parameters, 120);
                access.ShutDown();
            }

            var zipEntries = new List<ZipEntry>();

            foreach (var file in files)
            {
                // remove \ from beginning
                var depotFile = file.TrimStart('\\');
                // The leading backslash is stripped because Path.Combine treats a rooted second
                // argument as absolute and would drop depotRoot; for example, depotRoot C:\depot
                // and file \a\b.dat give C:\depot\a\b.dat.
                var absolutePath = Path.Combine(depotRoot, depotFile);
                // Names the database reports but that are missing on disk are logged and skipped
                // rather than failing the whole list.
                if (!File.Exists(absolutePath))
                {
                    Logger.LogDebug("File " + depotFile + " does not exist.");
                    continue;
                }

                var relativePath = Path.Combine(AppDirectory.PWR, depotFile);
                var zipEntry = new ZipEntry(absolutePath, relativePath);

                zipEntries.Add(zipEntry);
            }
            return zipEntries;
        }

        public long GetDepotSize(string depotRoot, DateTime startTime)
        {
            try
            {
                PrepareDatabase();
                using (var access = Database.Access.NewAccess(Database.Access.DatabaseType.MsSql))
                {
                    var parameters = new Parameters();
                    parameters.Add("StartTime", startTime);
                    return EntityDao.Load<long>(access, "usp_BackupGetDepotSize", parameters, 300);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including PrepareDatabase giving up on the server, is logged and
                // answered by summing the directory on disk, so the start time plays no part in
                // that result.
                Logger.LogError(ex, "Unable to find depot size; calculate depot size manually.");
                return Disk.GetDirectorySize(depotRoot);
            }

        }

        public long GetDepotSize(string depotRoot)
        {
            try
            {
                PrepareDatabase();
                using (var access = Database.Access.NewAccess(Database.Access.DatabaseType.MsSql))
                {
                    // Passing null parameters calls the same procedure without a StartTime.
                    return EntityDao.Load<long>(access, "usp_BackupGetDepotSize", null, 300);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Unable to find depot size; calculate depot size manually.");
                return Disk.GetDirectorySize(depotRoot);
            }
        }

        internal void PrepareDatabase()
        {
            // Only the first caller passes this check and goes on to configure the connection;
            // every later call returns at once, even one made while that setup is still running or
            // after it threw.
            using (TimedLock.Lock(_lock))
            {
                if (_initialized)
                {
                    return;
                }
                _initialized = true;
            }

            // add connection string
            var sqlConnectionString = _sqlConnectionStringBackup.GetConnectionString();
            Logger.LogDebug("Connection string loaded for backup database.");
            var connectionStringSettingsCollection = new ConnectionStringSettingsCollection();
            var connectionStringSettings = new ConnectionStringSettings("BackupConnection",
                sqlConnectionString, "System.Data.SqlClient");
            connectionStringSettingsCollection.Add(connectionStringSettings);
            var connect = Connect.InstanceOf();
            connect.Config(Database.Access.DatabaseType.MsSql, connectionStringSettingsCollection);

            // verify connection
            var timeout = 0;
            // The connection is checked up to 18 times with 10 seconds between failures; the 18th
            // failed check throws, after 17 sleeps, or about 170 seconds in all.
            while (!connect.CheckDbConnection())
            {
                timeout++;
                if (timeout >= 18)
                {
                    throw new ApplicationException("Database server is not available. Please check database connection"
                                                   + " for Personal Backup Service, restart the service, and try again.");
                }
                Thread.Sleep(10000);
            }
        }
    }
}
