-- Records the state of an alert condition of a resource of an instance, e.g. a volume (see
-- p_InsertUpdateAlert).
IF OBJECT_ID(N'dbo.p_InsertUpdateInstanceResourceAlert', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_InsertUpdateInstanceResourceAlert;
GO
CREATE PROCEDURE dbo.p_InsertUpdateInstanceResourceAlert
    @metric_id     int,
    @instance_id   int,
    @resource_id   int,
    @resource_type nvarchar(256),
    @severity      int,
    @value         float,
    @job_type      int,
    @alert_id      int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    EXEC dbo.p_InsertUpdateAlert @metric_id, @instance_id, NULL, @resource_id, @resource_type, @severity, @value, @job_type,
        @alert_id OUTPUT;
END
GO
