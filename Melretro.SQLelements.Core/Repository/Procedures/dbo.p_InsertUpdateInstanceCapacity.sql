-- Records a capacity sample of the instance, or with @instance_capacity_id changes that one.
IF OBJECT_ID(N'dbo.p_InsertUpdateInstanceCapacity', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_InsertUpdateInstanceCapacity;
GO
CREATE PROCEDURE dbo.p_InsertUpdateInstanceCapacity
    @instance_capacity_id int,
    @instance_id          int,
    @database_count       int,
    @data_page_count      bigint,
    @log_page_count       bigint
AS
BEGIN
    SET NOCOUNT ON;

    IF @instance_capacity_id IS NULL
        INSERT INTO dbo.instance_capacity (instance_id, database_count, data_page_count, log_page_count)
        VALUES (@instance_id, @database_count, @data_page_count, @log_page_count);
    ELSE
        UPDATE dbo.instance_capacity
        SET instance_id = @instance_id, database_count = @database_count, data_page_count = @data_page_count,
            log_page_count = @log_page_count
        WHERE instance_capacity_id = @instance_capacity_id;
END
GO
