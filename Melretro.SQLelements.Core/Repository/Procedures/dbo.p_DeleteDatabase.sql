-- Deletes a database with its files, history and alerts.
IF OBJECT_ID(N'dbo.p_DeleteDatabase', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_DeleteDatabase;
GO
CREATE PROCEDURE dbo.p_DeleteDatabase
    @database_id int
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    BEGIN TRANSACTION;

    DELETE FROM dbo.database_file_capacity
    WHERE database_file_id IN (SELECT database_file_id FROM dbo.database_files WHERE database_id = @database_id);
    DELETE FROM dbo.database_files WHERE database_id = @database_id;
    DELETE FROM dbo.database_capacity WHERE database_id = @database_id;
    DELETE FROM dbo.database_availability_history WHERE database_id = @database_id;
    DELETE FROM dbo.database_performance_history WHERE database_id = @database_id;
    DELETE FROM dbo.alert_thresholds WHERE database_id = @database_id;
    DELETE FROM dbo.alerts WHERE database_id = @database_id;
    DELETE FROM dbo.databases WHERE database_id = @database_id;

    COMMIT TRANSACTION;
END
GO
