-- Turns the monitoring of a database on or off.
IF OBJECT_ID(N'dbo.p_EnableDatabase', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_EnableDatabase;
GO
CREATE PROCEDURE dbo.p_EnableDatabase
    @database_id int,
    @enabled     bit
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.databases SET enabled = @enabled, last_update = GETUTCDATE() WHERE database_id = @database_id;
END
GO
