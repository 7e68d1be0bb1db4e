-- The alert thresholds that match every filter given (a NULL filter matches all), in the column
-- order LoadAlertThreshold reads by position.
IF OBJECT_ID(N'dbo.p_GetAlertThresholds', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetAlertThresholds;
GO
CREATE PROCEDURE dbo.p_GetAlertThresholds
    @metric_id     int,
    @instance_id   int,
    @database_id   int,
    @resource_id   int,
    @resource_type nvarchar(256)
AS
BEGIN
    SET NOCOUNT ON;

    SELECT alert_threshold_id, metric_id, instance_id, database_id, resource_id, resource_type, is_enabled, critical,
           warning, informational
    FROM dbo.alert_thresholds
    WHERE (@metric_id IS NULL OR metric_id = @metric_id)
      AND (@instance_id IS NULL OR instance_id = @instance_id)
      AND (@database_id IS NULL OR database_id = @database_id)
      AND (@resource_id IS NULL OR resource_id = @resource_id)
      AND (@resource_type IS NULL OR resource_type = @resource_type)
    ORDER BY metric_id, instance_id, database_id, resource_id, alert_threshold_id;
END
GO
