namespace PELDEBEX.ServerCluster.Personal.Backup
{
    /// <summary>
    /// Service settings the backup reads and rewrites: install path, connection string, database
    /// licence.
    /// </summary>
    public interface IInfoFloServiceConfig
    {
        string GetWindowsServicePath();

        string GetSqlServerConnectionString();

        /// <summary>
        /// 写入 连接字符串
        /// </summary>
        void WriteSqlServerConnectionString(string connectionString);

        /// <summary>
        /// 是否拥有 数据库许可
        /// </summary>
        bool HasSqlLicense();
    }
}
