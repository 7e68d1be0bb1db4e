-- Records the state of an alert condition (@severity 0: it cleared): the open alert of the
-- metric and key takes the new severity and value, or a new one is opened; a cleared condition
-- ends the open alert. Returns the alert's id, NULL when there is none. The callers are
-- p_InsertUpdateInstanceAlert, p_InsertUpdateInstanceResourceAlert and
-- p_InsertUpdateDatabaseAlert.
IF OBJECT_ID(N'dbo.p_InsertUpdateAlert', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_InsertUpdateAlert;
GO
CREATE PROCEDURE dbo.p_InsertUpdateAlert
    @metric_id     int,
    @instance_id   int,
    @database_id   int,
    @resource_id   int,
    @resource_type nvarchar(256),
    @severity      int,
    @value         float,
    @job_type      int,
    @alert_id      int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    SET @alert_id = NULL;
    SELECT TOP 1 @alert_id = alert_id
    FROM dbo.alerts
    WHERE metric_id = @metric_id AND utc_ended IS NULL
      AND ((instance_id IS NULL AND @instance_id IS NULL) OR instance_id = @instance_id)
      AND ((database_id IS NULL AND @database_id IS NULL) OR database_id = @database_id)
      AND ((resource_id IS NULL AND @resource_id IS NULL) OR resource_id = @resource_id)
      AND ((resource_type IS NULL AND @resource_type IS NULL) OR resource_type = @resource_type)
    ORDER BY alert_id DESC;

    IF @severity = 0
    BEGIN
        UPDATE dbo.alerts SET utc_ended = GETUTCDATE(), utc_updated = GETUTCDATE() WHERE alert_id = @alert_id;
        RETURN;
    END

    IF @alert_id IS NULL
    BEGIN
        INSERT INTO dbo.alerts (metric_id, instance_id, database_id, resource_id, resource_type, severity, reported_value, job_type)
        VALUES (@metric_id, @instance_id, @database_id, @resource_id, @resource_type, @severity, @value, @job_type);
        SET @alert_id = SCOPE_IDENTITY();
    END
    ELSE
        UPDATE dbo.alerts
        SET severity = @severity, reported_value = @value, job_type = @job_type, utc_updated = GETUTCDATE()
        WHERE alert_id = @alert_id;
END
GO
