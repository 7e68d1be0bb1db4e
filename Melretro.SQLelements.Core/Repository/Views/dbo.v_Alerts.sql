-- Every alert in the column order LoadAlert reads by position: alert_id, metric_id, instance_id,
-- database_id, resource_id, resource_type, resource_name, severity, utc_started, utc_updated,
-- reported_value, job_type, is_cleared, instance_name, database_name (a volume alert's resource
-- is its volume).
IF OBJECT_ID(N'dbo.v_Alerts', N'V') IS NOT NULL
    DROP VIEW dbo.v_Alerts;
GO
CREATE VIEW dbo.v_Alerts
AS
SELECT a.alert_id, a.metric_id, a.instance_id, a.database_id, a.resource_id, a.resource_type,
       v.name AS resource_name, a.severity, a.utc_started, a.utc_updated, a.reported_value, a.job_type,
       CAST(CASE WHEN a.utc_cleared IS NULL THEN 0 ELSE 1 END AS bit) AS is_cleared,
       i.name AS instance_name, d.name AS database_name, a.utc_cleared, a.utc_ended
FROM dbo.alerts a
LEFT JOIN dbo.instances i ON i.instance_id = a.instance_id
LEFT JOIN dbo.databases d ON d.database_id = a.database_id
LEFT JOIN dbo.volumes v ON v.volume_id = a.resource_id AND a.resource_type = N'VOLUME';
GO
