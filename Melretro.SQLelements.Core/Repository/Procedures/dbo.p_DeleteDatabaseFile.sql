-- Deletes a database file with its history.
IF OBJECT_ID(N'dbo.p_DeleteDatabaseFile', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_DeleteDatabaseFile;
GO
CREATE PROCEDURE dbo.p_DeleteDatabaseFile
    @database_file_id int
AS
BEGIN
    SET NOCOUNT ON;

    DELETE FROM dbo.database_file_capacity WHERE database_file_id = @database_file_id;
    DELETE FROM dbo.database_files WHERE database_file_id = @database_file_id;
END
GO
