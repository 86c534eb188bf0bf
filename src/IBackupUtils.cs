using System;
using System.Collections.Generic;
using PELDEBEX.Utils.Zip;

namespace PELDEBEX.ServerCluster.Personal.Backup
{
    /// <summary>
    /// Contract for reading a backup depot: per-date entries, total size across all dates, or size
    /// for one date.
    /// </summary>
    public interface IBackupUtils
    {
        /// <summary>
        /// 获取指定库存文件信息
        /// </summary>
        IList<ZipEntry> GetDepotFiles(string depotRoot, DateTime dateTime);

        /// <summary>
        /// 获取 库存 存储空间大小
        /// </summary>
        long GetDepotSize(string depotRoot);

        /// <summary>
        /// 获取 指定时间下库存存储空间大小
        /// </summary>
        long GetDepotSize(string depotRoot, DateTime dateTime);
    }
}
