-- The capacity samples of the database kept in the repository, oldest first.
IF OBJECT_ID(N'dbo.p_GetDatabaseCapacity', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetDatabaseCapacity;
GO
CREATE PROCEDURE dbo.p_GetDatabaseCapacity
    @database_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT database_capacity_id, database_id, data_page_count, log_page_count, data_percent_used, log_percent_used, [timestamp]
    FROM dbo.database_capacity
    WHERE database_id = @database_id
    ORDER BY [timestamp], database_capacity_id;
END
GO
