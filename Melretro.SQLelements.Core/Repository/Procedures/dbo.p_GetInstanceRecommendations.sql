-- The open alerts of the instance @instance_id, or of every instance not removed when it is
-- NULL, cleared ones only with @include_cleared: by instance, exclusive metrics first, then by
-- rank and severity.
IF OBJECT_ID(N'dbo.p_GetInstanceRecommendations', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetInstanceRecommendations;
GO
CREATE PROCEDURE dbo.p_GetInstanceRecommendations
    @instance_id     int,
    @include_cleared bit
AS
BEGIN
    SET NOCOUNT ON;

    SELECT a.alert_id, a.metric_id, a.instance_id, a.database_id, a.resource_id, a.resource_type, a.resource_name, a.severity,
           a.utc_started, a.utc_updated, a.reported_value, a.job_type, a.is_cleared, a.instance_name, a.database_name
    FROM dbo.v_Alerts a
    JOIN dbo.instances i ON i.instance_id = a.instance_id
    JOIN dbo.alert_metadata m ON m.metric_id = a.metric_id
    WHERE a.utc_ended IS NULL
      AND (@include_cleared = 1 OR a.utc_cleared IS NULL)
      AND (a.instance_id = @instance_id OR (@instance_id IS NULL AND i.deleted_date IS NULL))
    ORDER BY a.instance_id, m.exclusive DESC, m.[rank], a.severity DESC, a.alert_id;
END
GO
