-- What AlertManager starts from: the metadata of every metric with its templates; the
-- thresholds by metric, each metric's default (no instance, database or resource) first; and
-- with @include_alerts the open alerts.
IF OBJECT_ID(N'dbo.p_GetAlertConfiguration', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetAlertConfiguration;
GO
CREATE PROCEDURE dbo.p_GetAlertConfiguration
    @include_alerts bit
AS
BEGIN
    SET NOCOUNT ON;

    EXEC dbo.p_GetAlertMetaData NULL, 1;
    EXEC dbo.p_GetAlertThresholds NULL, NULL, NULL, NULL, NULL;

    IF @include_alerts = 1
        SELECT alert_id, metric_id, instance_id, database_id, resource_id, resource_type, resource_name, severity,
               utc_started, utc_updated, reported_value, job_type, is_cleared, instance_name, database_name
        FROM dbo.v_Alerts
        WHERE utc_ended IS NULL
        ORDER BY alert_id;
END
GO
