-- Marks a file the database no longer has as removed; its history stays.
IF OBJECT_ID(N'dbo.p_RemoveDatabaseFile', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_RemoveDatabaseFile;
GO
CREATE PROCEDURE dbo.p_RemoveDatabaseFile
    @database_file_id int
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.database_files SET removed = GETUTCDATE(), last_update = GETUTCDATE() WHERE database_file_id = @database_file_id AND removed IS NULL;
END
GO
