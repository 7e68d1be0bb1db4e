-- Records when DBCC CHECKDB last checked the database.
IF OBJECT_ID(N'dbo.p_UpdateDatabaseDbccCheckDb', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_UpdateDatabaseDbccCheckDb;
GO
CREATE PROCEDURE dbo.p_UpdateDatabaseDbccCheckDb
    @database_id       int,
    @last_dbcc_checkdb datetime
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.databases SET last_dbcc_checkdb = @last_dbcc_checkdb WHERE database_id = @database_id;
END
GO
