-- The @count databases with the most data pages of the instances in @instance_ids, a comma
-- separated list of instance ids (empty: none), as DatabaseSummary reads them.
IF OBJECT_ID(N'dbo.p_GetDatabasesForInstancesByDataSize', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetDatabasesForInstancesByDataSize;
GO
CREATE PROCEDURE dbo.p_GetDatabasesForInstancesByDataSize
    @instance_ids nvarchar(max),
    @count        int
AS
BEGIN
    SET NOCOUNT ON;

    EXEC dbo.p_GetDatabaseSummaries @instance_ids, @count, N'data';
END
GO
