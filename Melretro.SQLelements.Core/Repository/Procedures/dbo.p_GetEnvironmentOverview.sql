-- One row of totals over the instances registered and not removed, as EnvironmentOverview reads
-- it: how many there are, disabled, up (connected) and down (a failed check) among the enabled
-- ones, and how many are only discovered; their databases (those disabled among them), data and
-- log pages, and the servers they run on; their open alerts not cleared, the instances whose most
-- severe open alert is critical (3) or a warning (2), and the databases with open alerts.
IF OBJECT_ID(N'dbo.p_GetEnvironmentOverview', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetEnvironmentOverview;
GO
CREATE PROCEDURE dbo.p_GetEnvironmentOverview
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @instances TABLE (instance_id int NOT NULL PRIMARY KEY, enabled bit NOT NULL, availability int NOT NULL,
                              active_instance_host_id int NULL, max_severity int NULL);
    INSERT INTO @instances (instance_id, enabled, availability, active_instance_host_id, max_severity)
    SELECT i.instance_id, i.enabled, i.availability, i.active_instance_host_id,
           (SELECT MAX(a.severity) FROM dbo.alerts a WHERE a.instance_id = i.instance_id AND a.utc_ended IS NULL AND a.utc_cleared IS NULL)
    FROM dbo.instances i
    WHERE i.registered_date IS NOT NULL AND i.deleted_date IS NULL;

    SELECT (SELECT COUNT(*) FROM @instances) AS instance_count,
           (SELECT COUNT(*) FROM @instances WHERE enabled = 0) AS disabled_instance_count,
           (SELECT COUNT(*) FROM @instances WHERE enabled = 1 AND availability = 1) AS up_instance_count,
           (SELECT COUNT(*) FROM @instances WHERE enabled = 1 AND availability > 1) AS down_instance_count,
           (SELECT COUNT(*) FROM dbo.instances WHERE registered_date IS NULL AND deleted_date IS NULL) AS discovered_instance_count,
           (SELECT COUNT(*) FROM dbo.v_DatabaseSummaries WHERE instance_id IN (SELECT instance_id FROM @instances)) AS database_count,
           (SELECT COUNT(*) FROM dbo.v_DatabaseSummaries WHERE instance_id IN (SELECT instance_id FROM @instances) AND enabled = 0) AS disabled_database_count,
           (SELECT ISNULL(SUM(data_page_count), 0) FROM dbo.v_DatabaseSummaries WHERE instance_id IN (SELECT instance_id FROM @instances)) AS total_data_page_count,
           (SELECT ISNULL(SUM(log_page_count), 0) FROM dbo.v_DatabaseSummaries WHERE instance_id IN (SELECT instance_id FROM @instances)) AS total_log_page_count,
           (SELECT COUNT(DISTINCT h.server_id) FROM dbo.instance_hosts h JOIN @instances i ON i.active_instance_host_id = h.instance_host_id) AS server_count,
           (SELECT COUNT(*) FROM dbo.alerts WHERE instance_id IN (SELECT instance_id FROM @instances) AND utc_ended IS NULL AND utc_cleared IS NULL) AS alert_count,
           (SELECT COUNT(*) FROM @instances WHERE max_severity = 3) AS critical_instance_count,
           (SELECT COUNT(*) FROM @instances WHERE max_severity = 2) AS warning_instance_count,
           (SELECT COUNT(*) FROM dbo.alerts WHERE instance_id IN (SELECT instance_id FROM @instances) AND database_id IS NOT NULL AND utc_ended IS NULL AND utc_cleared IS NULL) AS database_alert_count,
           (SELECT COUNT(DISTINCT database_id) FROM dbo.alerts WHERE instance_id IN (SELECT instance_id FROM @instances) AND database_id IS NOT NULL AND utc_ended IS NULL AND utc_cleared IS NULL) AS databases_with_alerts;
END
GO
