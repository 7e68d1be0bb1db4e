-- For the alerts in @AlertsXML, <Alerts><Alert>id</Alert>...</Alerts>, the jobs that evaluate
-- them again: instance_id, job_type and metric_id, by instance and job type.
IF OBJECT_ID(N'dbo.p_GetAlertRefreshData', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetAlertRefreshData;
GO
CREATE PROCEDURE dbo.p_GetAlertRefreshData
    @AlertsXML varchar(max)
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @xml xml = @AlertsXML;
    DECLARE @ids TABLE (alert_id int NOT NULL PRIMARY KEY);

    INSERT INTO @ids (alert_id)
    SELECT DISTINCT n.value('.', 'int') FROM @xml.nodes('/Alerts/Alert') AS x(n);

    SELECT DISTINCT instance_id, job_type, metric_id
    FROM dbo.alerts
    WHERE alert_id IN (SELECT alert_id FROM @ids)
    ORDER BY instance_id, job_type, metric_id;
END
GO
