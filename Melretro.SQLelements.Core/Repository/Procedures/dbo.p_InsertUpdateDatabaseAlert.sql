-- Records the state of an alert condition of a database, keyed by its instance and database
-- (see p_InsertUpdateAlert).
IF OBJECT_ID(N'dbo.p_InsertUpdateDatabaseAlert', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_InsertUpdateDatabaseAlert;
GO
CREATE PROCEDURE dbo.p_InsertUpdateDatabaseAlert
    @metric_id   int,
    @database_id int,
    @severity    int,
    @value       float,
    @job_type    int,
    @alert_id    int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @instance_id int = (SELECT instance_id FROM dbo.databases WHERE database_id = @database_id);

    EXEC dbo.p_InsertUpdateAlert @metric_id, @instance_id, @database_id, NULL, NULL, @severity, @value, @job_type, @alert_id OUTPUT;
END
GO
