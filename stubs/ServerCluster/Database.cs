// Stand-in for the PELDEBEX.ServerCluster.Database library (not available here): stored procedure
// calls over System.Data.SqlClient with the connection string given to Connect.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace PELDEBEX.ServerCluster.Database
{
    public class Connect
    {
        private static readonly Connect Instance = new Connect();

        internal string ConnectionString { get; private set; }

        public static Connect InstanceOf()
        {
            return Instance;
        }

        public void Config(Access.DatabaseType databaseType, ConnectionStringSettingsCollection connectionStrings)
        {
            ConnectionString = connectionStrings[0].ConnectionString;
        }

        public bool CheckDbConnection()
        {
            try
            {
                using (var connection = new SqlConnection(ConnectionString))
                {
                    connection.Open();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class Access : IDisposable
    {
        public enum DatabaseType
        {
            MsSql
        }

        private Access()
        {
            Connection = new SqlConnection(Connect.InstanceOf().ConnectionString);
            Connection.Open();
        }

        internal SqlConnection Connection { get; }

        public static Access NewAccess(DatabaseType databaseType)
        {
            return new Access();
        }

        public void ShutDown()
        {
            Connection.Close();
        }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }

    public class Parameters : Dictionary<string, object>
    {
    }

    public static class EntityDao
    {
        /// <summary>The first column of every row of the stored procedure's result.</summary>
        public static IList<T> LoadAll<T>(Access access, string procedure, Parameters parameters, int timeout)
        {
            var result = new List<T>();
            using (var command = CreateCommand(access, procedure, parameters, timeout))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    result.Add((T) Convert.ChangeType(reader.GetValue(0), typeof(T)));
                }
            }

            return result;
        }

        /// <summary>The first column of the first row of the stored procedure's result.</summary>
        public static T Load<T>(Access access, string procedure, Parameters parameters, int timeout)
        {
            return LoadAll<T>(access, procedure, parameters, timeout).FirstOrDefault();
        }

        private static SqlCommand CreateCommand(Access access, string procedure, Parameters parameters, int timeout)
        {
            var command = new SqlCommand(procedure, access.Connection) {CommandType = CommandType.StoredProcedure, CommandTimeout = timeout};
            foreach (var parameter in parameters ?? new Parameters())
            {
                command.Parameters.AddWithValue("@" + parameter.Key, parameter.Value);
            }

            return command;
        }
    }
}
