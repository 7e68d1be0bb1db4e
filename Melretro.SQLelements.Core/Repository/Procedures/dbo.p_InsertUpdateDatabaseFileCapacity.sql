-- Records a capacity sample of the database's file @sql_file_id (its file_id in SQL Server), or
-- with @database_file_capacity_id changes that one. A file the repository does not have yet is
-- skipped.
IF OBJECT_ID(N'dbo.p_InsertUpdateDatabaseFileCapacity', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_InsertUpdateDatabaseFileCapacity;
GO
CREATE PROCEDURE dbo.p_InsertUpdateDatabaseFileCapacity
    @database_file_capacity_id int,
    @database_id               int,
    @sql_file_id               int,
    @page_count                bigint,
    @percent_used              tinyint
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @database_file_id int;
    SELECT TOP 1 @database_file_id = database_file_id
    FROM dbo.database_files
    WHERE database_id = @database_id AND sql_file_id = @sql_file_id
    ORDER BY CASE WHEN removed IS NULL THEN 0 ELSE 1 END, last_update DESC;

    IF @database_file_id IS NULL
        RETURN;

    IF @database_file_capacity_id IS NULL
        INSERT INTO dbo.database_file_capacity (database_file_id, page_count, percent_used)
        VALUES (@database_file_id, @page_count, @percent_used);
    ELSE
        UPDATE dbo.database_file_capacity
        SET database_file_id = @database_file_id, page_count = @page_count, percent_used = @percent_used
        WHERE database_file_capacity_id = @database_file_capacity_id;
END
GO
