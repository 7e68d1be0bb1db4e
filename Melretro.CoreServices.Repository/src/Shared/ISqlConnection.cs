using System;
using System.Data;
using System.Data.SqlClient;

namespace Melretro.SQLelements.Common.SqlServer
{
    /// <summary>
    /// An open connection to one database of a SQL Server instance, as the collectors and the
    /// repository code of SQLelements use it.
    /// </summary>
    public interface ISqlConnection : IDisposable
    {
        void Open();

        void Close();

        SqlCommand CreateCommand();

        SqlCommand CreateCommand(string tsql);

        ConnectionState GetState();

        string GetDataSource();

        string GetDatabase();

        string GetServerVersion();
    }
}
