/*
 * Runs SqlServerHelper against a live SQL Server from the class fixture, which xUnit shares across
 * this class's tests. The test creates its own database, table and procedure with plain
 * statements. It then opens one connection and reuses it for every procedure call and query. The
 * steps must run in this order, because each one relies on rows the earlier calls inserted, which
 * fixes the identity values at 1 and 2.
 */
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Melretro.CoreServices.Repository.Helpers;
using Melretro.CoreServices.Repository.SqlServer;
using Melretro.Tests.Infrastructure;
using Xunit;

namespace Melretro.Tests
{
    public class SqlServerHelperTests : IClassFixture<StandInSqlServer>
    {
        private readonly StandInSqlServer sql;

        public SqlServerHelperTests(StandInSqlServer sql)
        {
            this.sql = sql;
        }

        [Fact]
        public void ProcedureTakesInputAndOutputParametersReturnsRowsAndRaisesErrors()
        {
            var info = new SqlServerConnectionInfo(sql.InstanceName, "master", "sa", sql.SaPassword);
            SqlServerHelper.ExecuteNonQuery(info, "CREATE DATABASE HelperTest");
            // Later helper calls target the new database; the first statement had to run in master
            // because HelperTest did not exist yet.
            info.DatabaseName = "HelperTest";
            SqlServerHelper.ExecuteNonQuery(info, "CREATE TABLE dbo.Items (Id int IDENTITY(1,1) PRIMARY KEY, Name nvarchar(50) NOT NULL)");
            SqlServerHelper.ExecuteNonQuery(info, @"CREATE PROCEDURE dbo.p_AddItem @Name nvarchar(50), @Id int OUTPUT AS
BEGIN
    IF @Name = N'' RAISERROR(N'The item needs a name.', 16, 1);
    INSERT INTO dbo.Items (Name) VALUES (@Name);
    SET @Id = SCOPE_IDENTITY();
    SELECT Id, Name FROM dbo.Items ORDER BY Id;
END");

            using (SqlConnection connection = SqlServerHelper.OpenConnection(info))
            {
                // The output parameter starts with no value; the procedure fills it from
                // SCOPE_IDENTITY, which is 1 for the first row of a fresh identity table.
                SqlParameter id = SqlServerHelper.NewParameter("@Id", SqlDbType.Int, null, ParameterDirection.Output);
                SqlServerHelper.ExecuteNonQueryStoredProc(connection, "dbo.p_AddItem", SqlServerHelper.NewParameter("@Name", SqlDbType.NVarChar, "first"), id);
                Assert.Equal(1, id.Value);
                using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "dbo.p_AddItem",
                    SqlServerHelper.NewParameter("@Name", SqlDbType.NVarChar, "second"), SqlServerHelper.NewParameter("@Id", SqlDbType.Int, null, ParameterDirection.Output)))
                {
                    // The procedure's SELECT returns every row ordered by Id: first the row from
                    // the earlier call, then second with Id 2.
                    Assert.True(reader.Read());
                    Assert.Equal("first", reader.GetString(1));
                    Assert.True(reader.Read());
                    Assert.Equal(2, reader.GetInt32(0));
                    Assert.False(reader.Read());
                }

                var error = Assert.Throws<SqlException>(() => SqlServerHelper.ExecuteNonQueryStoredProc(connection, "dbo.p_AddItem",
                    SqlServerHelper.NewParameter("@Name", SqlDbType.NVarChar, ""), SqlServerHelper.NewParameter("@Id", SqlDbType.Int, null, ParameterDirection.Output)));
                // RAISERROR given message text rather than a message number reports error 50000,
                // and Class carries the severity 16.
                Assert.Equal(50000, error.Number);
                Assert.Equal(16, error.Class);

                // A repeated column name keeps the first column and its value in each row.
                DataTable items = SqlServerHelper.ExecuteQuery(connection, "SELECT Name, Id AS Name FROM dbo.Items WHERE Id < 3 ORDER BY Id");
                Assert.Equal(1, items.Columns.Count);
                // The values come from the Name column, so the strings appear rather than the ids
                // 1 and 2.
                Assert.Equal(new object[] { "first", "second" }, items.Rows.Cast<DataRow>().Select(r => r[0]));
            }
        }
    }
}
