-- Marks a database the instance no longer has, and its files, as removed; the history stays.
IF OBJECT_ID(N'dbo.p_RemoveDatabase', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_RemoveDatabase;
GO
CREATE PROCEDURE dbo.p_RemoveDatabase
    @database_id int
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.database_files SET removed = GETUTCDATE(), last_update = GETUTCDATE() WHERE database_id = @database_id AND removed IS NULL;
    UPDATE dbo.databases SET removed = GETUTCDATE(), last_update = GETUTCDATE() WHERE database_id = @database_id AND removed IS NULL;
END
GO
