-- The @count databases of the instances in @instance_ids, a comma separated list of instance
-- ids (empty: none), as DatabaseSummary reads them, first those with the most data pages (@order
-- 'data'), log pages ('log') or transactions per second ('activity'). The callers are
-- p_GetDatabasesForInstancesByDataSize, p_GetDatabasesForInstancesByLogSize and
-- p_GetDatabasesForInstancesByActivity.
IF OBJECT_ID(N'dbo.p_GetDatabaseSummaries', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetDatabaseSummaries;
GO
CREATE PROCEDURE dbo.p_GetDatabaseSummaries
    @instance_ids nvarchar(max),
    @count        int,
    @order        nvarchar(16)
AS
BEGIN
    SET NOCOUNT ON;

    SELECT TOP (@count) name AS database_name, database_id, instance_id, instance_name, total_page_count AS page_count,
           data_page_count, log_page_count, transactions_per_sec, availability, status, enabled, availability_date
    FROM dbo.v_DatabaseSummaries
    WHERE N',' + @instance_ids + N',' LIKE N'%,' + CAST(instance_id AS nvarchar(12)) + N',%'
    ORDER BY CASE @order WHEN N'data' THEN data_page_count WHEN N'log' THEN log_page_count ELSE ISNULL(transactions_per_sec, 0) END DESC,
             name;
END
GO
