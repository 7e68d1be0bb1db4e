-- Turns an alert metric on or off.
IF OBJECT_ID(N'dbo.p_SetAlertEnabled', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_SetAlertEnabled;
GO
CREATE PROCEDURE dbo.p_SetAlertEnabled
    @metric_id int,
    @enabled   bit
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.alert_metadata SET enabled = @enabled WHERE metric_id = @metric_id;
END
GO
