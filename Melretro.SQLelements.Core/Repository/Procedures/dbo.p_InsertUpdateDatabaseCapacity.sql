-- Records a capacity sample of the database, or with @database_capacity_id changes that one.
IF OBJECT_ID(N'dbo.p_InsertUpdateDatabaseCapacity', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_InsertUpdateDatabaseCapacity;
GO
CREATE PROCEDURE dbo.p_InsertUpdateDatabaseCapacity
    @database_capacity_id int,
    @database_id          int,
    @data_page_count      bigint,
    @log_page_count       bigint,
    @data_percent_used    tinyint,
    @log_percent_used     tinyint
AS
BEGIN
    SET NOCOUNT ON;

    IF @database_capacity_id IS NULL
        INSERT INTO dbo.database_capacity (database_id, data_page_count, log_page_count, data_percent_used, log_percent_used)
        VALUES (@database_id, @data_page_count, @log_page_count, @data_percent_used, @log_percent_used);
    ELSE
        UPDATE dbo.database_capacity
        SET database_id = @database_id, data_page_count = @data_page_count, log_page_count = @log_page_count,
            data_percent_used = @data_percent_used, log_percent_used = @log_percent_used
        WHERE database_capacity_id = @database_capacity_id;
END
GO
