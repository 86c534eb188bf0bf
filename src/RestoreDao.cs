/*
 * Keeps the list of restore points in a JSON file, loading it once into a cache that all later
 * reads and writes go through. Entries are keyed by Destination compared ignoring case. Save
 * replaces an entry with the same destination and Remove deletes it, each rewriting the whole file
 * from the cache. On first load every entry's Status is set from whether its backup files exist,
 * and the instance is reachable over Remoting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Json;

namespace PELDEBEX.ServerCluster.Personal.Backup
{

    public class RestoreDao : MarshalByRefObject, IRestoreDao
    {
        private readonly string _restorePointFileName;
        private readonly IFileIO _fileIo;
        /// <summary>
        /// Null until the first successful load; after that the file is not re-read, so changes
        /// made to it elsewhere are not seen and are overwritten by the next Save or Remove.
        /// </summary>
        private IList<RestoreEntity> _restorePoints;

        public RestoreDao(string fileName, IFileIO fileIo)
        {
            _restorePointFileName = fileName;
            _fileIo = fileIo;
        }

        public void Save(RestoreEntity restoreEntity)
        {
            LoadAll();
            var index = FindIndex(restoreEntity.Destination);

            if (index == -1)
            {
                _restorePoints.Add(restoreEntity);
            }
            else
            {
                _restorePoints[index] = restoreEntity;
            }

            SaveAll(_restorePoints);
        }

        public void Remove(RestoreEntity restoreEntity)
        {
            LoadAll();
            // Removes by Destination, like Save, so an entity that came over Remoting matches too.
            var index = FindIndex(restoreEntity.Destination);
            if (index != -1) _restorePoints.RemoveAt(index);
            SaveAll(_restorePoints);
        }

        private void SaveAll(IList<RestoreEntity> restoreEntities)
        {
            JsonUtils.ToJsonFile(restoreEntities, _restorePointFileName);
        }

        public IList<RestoreEntity> LoadAll()
        {
            // Returns the cached list itself, so callers that modify it change what the next save
            // writes.
            if (_restorePoints != null) return _restorePoints;

            try
            {
                _restorePoints = File.Exists(_restorePointFileName)
                    ? JsonUtils.FromJsonFile<IList<RestoreEntity>>(_restorePointFileName)
                    : new List<RestoreEntity>();

                // Status is computed only here, at first load; entities added later by Save keep
                // whatever Status the caller gave them.
                PopulateAvailability();
            }
            catch (Exception)
            {
                // An unreadable file is listed as empty but not cached, so Save and Remove fail
                // instead of overwriting it.
                _restorePoints = null;
                return new List<RestoreEntity>();
            }

            return _restorePoints;
        }

        public RestoreEntity GetLatestFullBackup()
        {
            var restorePoints = LoadAll();
            RestoreEntity retVal = null;
            foreach (var restoreEntity in restorePoints)
            {
                if (restoreEntity.IsFullBackup)
                {
                    // Among equal dates the one earlier in file order is kept, and null comes back
                    // when no full backup exists.
                    if (retVal == null)
                    {
                        retVal = restoreEntity;
                    }
                    else if (restoreEntity.Date > retVal.Date)
                    {
                        retVal = restoreEntity;
                    }
                }
            }

            return retVal;
        }

        public int LoadLatestDifferialCount()
        {
            var latestFullBackup = GetLatestFullBackup();
            var restorePoints = LoadAll();
            // Counts differentials dated after the newest full backup; for example, full backups
            // on days 1 and 5 and differentials on days 2, 6 and 7 give 2.
            return restorePoints.Where(restoreEntity => !restoreEntity.IsFullBackup).Count(restoreEntity => restoreEntity.Date > latestFullBackup.Date);
        }

        private int FindIndex(string destination)
        {
            LoadAll();
            for (var i = 0; i < _restorePoints.Count; i++)
            {
                if (string.Compare(_restorePoints[i].Destination, destination, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return i;
                }
            }

            return -1;
        }

        private void PopulateAvailability()
        {
            foreach (var restoreEntity in _restorePoints)
            {
                if (restoreEntity.IsFullBackup)
                {
                    restoreEntity.Status = _fileIo.Exists(restoreEntity.Destination) ? RestoreStatus.Available : RestoreStatus.Destroyed;
                }
                else
                {
                    // A differential is Available only when both its own file and the full backup
                    // it depends on exist.
                    restoreEntity.Status = _fileIo.Exists(restoreEntity.Destination) && _fileIo.Exists(restoreEntity.FullBackupFile) ? RestoreStatus.Available : RestoreStatus.Destroyed;
                }

            }
        }

        /// <summary>
        /// Returning null gives this Remoting object an infinite lease, so it is not released while
        /// idle.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
