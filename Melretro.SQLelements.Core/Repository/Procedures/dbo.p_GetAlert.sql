-- The alert @alert_id, or no row.
IF OBJECT_ID(N'dbo.p_GetAlert', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetAlert;
GO
CREATE PROCEDURE dbo.p_GetAlert
    @alert_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT alert_id, metric_id, instance_id, database_id, resource_id, resource_type, resource_name, severity,
           utc_started, utc_updated, reported_value, job_type, is_cleared, instance_name, database_name
    FROM dbo.v_Alerts
    WHERE alert_id = @alert_id;
END
GO
