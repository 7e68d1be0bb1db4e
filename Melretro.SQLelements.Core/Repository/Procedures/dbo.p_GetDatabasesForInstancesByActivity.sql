-- The @count busiest databases (transactions per second) of the instances in @instance_ids, a
-- comma separated list of instance ids (empty: none), as DatabaseSummary reads them.
IF OBJECT_ID(N'dbo.p_GetDatabasesForInstancesByActivity', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetDatabasesForInstancesByActivity;
GO
CREATE PROCEDURE dbo.p_GetDatabasesForInstancesByActivity
    @instance_ids nvarchar(max),
    @count        int
AS
BEGIN
    SET NOCOUNT ON;

    EXEC dbo.p_GetDatabaseSummaries @instance_ids, @count, N'activity';
END
GO
