-- The capacity samples of the database file kept in the repository, oldest first.
IF OBJECT_ID(N'dbo.p_GetDatabaseFileCapacity', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetDatabaseFileCapacity;
GO
CREATE PROCEDURE dbo.p_GetDatabaseFileCapacity
    @database_file_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT database_file_capacity_id, database_file_id, page_count, percent_used, [timestamp]
    FROM dbo.database_file_capacity
    WHERE database_file_id = @database_file_id
    ORDER BY [timestamp], database_file_capacity_id;
END
GO
