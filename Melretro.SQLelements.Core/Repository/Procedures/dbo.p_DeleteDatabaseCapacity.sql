-- Deletes a capacity sample of a database.
IF OBJECT_ID(N'dbo.p_DeleteDatabaseCapacity', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_DeleteDatabaseCapacity;
GO
CREATE PROCEDURE dbo.p_DeleteDatabaseCapacity
    @database_capacity_id int
AS
BEGIN
    SET NOCOUNT ON;

    DELETE FROM dbo.database_capacity WHERE database_capacity_id = @database_capacity_id;
END
GO
