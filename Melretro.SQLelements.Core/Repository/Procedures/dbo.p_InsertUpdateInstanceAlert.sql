-- Records the state of an alert condition of an instance (see p_InsertUpdateAlert).
IF OBJECT_ID(N'dbo.p_InsertUpdateInstanceAlert', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_InsertUpdateInstanceAlert;
GO
CREATE PROCEDURE dbo.p_InsertUpdateInstanceAlert
    @metric_id   int,
    @instance_id int,
    @severity    int,
    @value       float,
    @job_type    int,
    @alert_id    int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    EXEC dbo.p_InsertUpdateAlert @metric_id, @instance_id, NULL, NULL, NULL, @severity, @value, @job_type, @alert_id OUTPUT;
END
GO
