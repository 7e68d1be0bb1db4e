-- The performance samples of the instance kept in the repository, oldest first.
IF OBJECT_ID(N'dbo.p_GetInstancePerformanceHistory', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetInstancePerformanceHistory;
GO
CREATE PROCEDURE dbo.p_GetInstancePerformanceHistory
    @instance_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT instance_performance_history_id, instance_id, percent_processor_time, percent_memory, user_connections,
           logins_per_sec, logouts_per_sec, transactions, performance_date
    FROM dbo.instance_performance_history
    WHERE instance_id = @instance_id
    ORDER BY performance_date, instance_performance_history_id;
END
GO
