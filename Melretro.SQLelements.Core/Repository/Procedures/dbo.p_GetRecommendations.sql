-- The open alerts not cleared, of the instance @instance_id or of every instance not removed,
-- of the metric @metric_id or of all: by @type (SQLActionItemType) 1 the counts per metric and
-- severity (metric_id, count, severity), 2 the alerts, 0 both.
IF OBJECT_ID(N'dbo.p_GetRecommendations', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetRecommendations;
GO
CREATE PROCEDURE dbo.p_GetRecommendations
    @instance_id int,
    @type        int,
    @metric_id   int
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @alerts TABLE (alert_id int NOT NULL PRIMARY KEY);

    INSERT INTO @alerts (alert_id)
    SELECT a.alert_id
    FROM dbo.alerts a
    JOIN dbo.instances i ON i.instance_id = a.instance_id
    WHERE a.utc_ended IS NULL AND a.utc_cleared IS NULL AND i.deleted_date IS NULL
      AND (@instance_id IS NULL OR a.instance_id = @instance_id)
      AND (@metric_id IS NULL OR a.metric_id = @metric_id);

    IF @type IN (0, 1)
        SELECT a.metric_id, COUNT(*) AS [count], a.severity
        FROM dbo.alerts a
        WHERE a.alert_id IN (SELECT alert_id FROM @alerts)
        GROUP BY a.metric_id, a.severity
        ORDER BY a.metric_id, a.severity DESC;

    IF @type IN (0, 2)
        SELECT a.alert_id, a.metric_id, a.instance_id, a.database_id, a.resource_id, a.resource_type, a.resource_name,
               a.severity, a.utc_started, a.utc_updated, a.reported_value, a.job_type, a.is_cleared, a.instance_name,
               a.database_name
        FROM dbo.v_Alerts a
        WHERE a.alert_id IN (SELECT alert_id FROM @alerts)
        ORDER BY a.severity DESC, a.instance_name, a.metric_id, a.alert_id;
END
GO
