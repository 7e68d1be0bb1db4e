-- Deletes a capacity sample of a database file.
IF OBJECT_ID(N'dbo.p_DeleteDatabaseFileCapacity', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_DeleteDatabaseFileCapacity;
GO
CREATE PROCEDURE dbo.p_DeleteDatabaseFileCapacity
    @database_file_capacity_id int
AS
BEGIN
    SET NOCOUNT ON;

    DELETE FROM dbo.database_file_capacity WHERE database_file_capacity_id = @database_file_capacity_id;
END
GO
