-- Clears (acknowledges) the open alerts in @AlertsXML, <Alerts><Alert>id</Alert>...</Alerts>,
-- and returns them: alert_id, metric_id, instance_id, database_id, resource_id, resource_type.
IF OBJECT_ID(N'dbo.p_ClearAlerts', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_ClearAlerts;
GO
CREATE PROCEDURE dbo.p_ClearAlerts
    @AlertsXML varchar(max)
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @xml xml = @AlertsXML;
    DECLARE @ids TABLE (alert_id int NOT NULL PRIMARY KEY);

    INSERT INTO @ids (alert_id)
    SELECT DISTINCT n.value('.', 'int') FROM @xml.nodes('/Alerts/Alert') AS x(n);

    UPDATE dbo.alerts
    SET utc_cleared = GETUTCDATE()
    WHERE alert_id IN (SELECT alert_id FROM @ids) AND utc_ended IS NULL AND utc_cleared IS NULL;

    SELECT alert_id, metric_id, instance_id, database_id, resource_id, resource_type
    FROM dbo.alerts
    WHERE alert_id IN (SELECT alert_id FROM @ids) AND utc_ended IS NULL
    ORDER BY alert_id;
END
GO
