-- The metadata of the metric @metric_id, or of every metric when it is NULL, in the column order
-- LoadAlertMetaData reads by position; with @include_template also the notification templates.
IF OBJECT_ID(N'dbo.p_GetAlertMetaData', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetAlertMetaData;
GO
CREATE PROCEDURE dbo.p_GetAlertMetaData
    @metric_id        int,
    @include_template bit
AS
BEGIN
    SET NOCOUNT ON;

    IF @include_template = 1
        SELECT metric_id, name, is_critical_supported, is_warning_supported, is_informational_supported, is_more_better,
               value_type, display_format, [rank], category, description, alertable, enabled, exclusive, link_json,
               plural, plural_preview, title, preview, knowledge_base
        FROM dbo.alert_metadata
        WHERE @metric_id IS NULL OR metric_id = @metric_id
        ORDER BY metric_id;
    ELSE
        SELECT metric_id, name, is_critical_supported, is_warning_supported, is_informational_supported, is_more_better,
               value_type, display_format, [rank], category, description, alertable, enabled, exclusive, link_json
        FROM dbo.alert_metadata
        WHERE @metric_id IS NULL OR metric_id = @metric_id
        ORDER BY metric_id;
END
GO
