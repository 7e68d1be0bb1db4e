-- The capacity samples of the instance kept in the repository, oldest first.
IF OBJECT_ID(N'dbo.p_GetInstanceCapacity', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetInstanceCapacity;
GO
CREATE PROCEDURE dbo.p_GetInstanceCapacity
    @instance_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT instance_capacity_id, instance_id, database_count, data_page_count, log_page_count, [timestamp]
    FROM dbo.instance_capacity
    WHERE instance_id = @instance_id
    ORDER BY [timestamp], instance_capacity_id;
END
GO
