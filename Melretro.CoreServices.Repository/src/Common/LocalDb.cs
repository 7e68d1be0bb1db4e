/*
 * Creates or detaches a database on the LocalDB instance by sending parameterized T-SQL through
 * SqlServerHelper to its master database; the caller chooses the database name and the data file's
 * path.
 */
using System.Data;
using System.Data.SqlClient;
using Melretro.CoreServices.Repository.Helpers;
using Melretro.CoreServices.Repository.SqlServer;

namespace Melretro.CoreServices.Common
{
    /// <summary>
    /// Creates and detaches databases on the LocalDB instance, whose files lie where the caller says.
    /// </summary>
    public static class LocalDb
    {
        private const string InstanceName = @"(localdb)\MSSQLLocalDB";

        public static void CreateDatabase(string databaseName, string fileName)
        {
            // CREATE DATABASE takes no variables, so the statement is built inside T-SQL:
            // QUOTENAME brackets the name and single-quotes the logical name and file path.
            Execute(@"DECLARE @sql nvarchar(max) = N'CREATE DATABASE ' + QUOTENAME(@name) + N' ON (NAME = ' + QUOTENAME(@name, '''') + N', FILENAME = ' + QUOTENAME(@file, '''') + N')';
EXEC (@sql);",
                SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar, databaseName),
                SqlServerHelper.NewParameter("@file", SqlDbType.NVarChar, fileName));
        }

        public static void DetachDatabase(string databaseName)
        {
            Execute("EXEC master.dbo.sp_detach_db @dbname = @name;", SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar, databaseName));
        }

        private static void Execute(string tsql, params SqlParameter[] parameters)
        {
            // Each statement runs in master rather than in the database it creates or detaches.
            SqlServerHelper.ExecuteNonQuery(new SqlServerConnectionInfo(InstanceName, "master"), tsql, parameters);
        }
    }
}
