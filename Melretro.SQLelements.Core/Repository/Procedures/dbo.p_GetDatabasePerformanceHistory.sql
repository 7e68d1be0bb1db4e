-- The performance samples of the database kept in the repository, oldest first.
IF OBJECT_ID(N'dbo.p_GetDatabasePerformanceHistory', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetDatabasePerformanceHistory;
GO
CREATE PROCEDURE dbo.p_GetDatabasePerformanceHistory
    @database_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT database_performance_history_id, database_id, transactions_per_sec, performance_date
    FROM dbo.database_performance_history
    WHERE database_id = @database_id
    ORDER BY performance_date, database_performance_history_id;
END
GO
