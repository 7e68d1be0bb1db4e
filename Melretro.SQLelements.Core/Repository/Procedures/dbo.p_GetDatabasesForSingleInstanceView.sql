-- The databases of the instance with their page counts and open alerts, for its view.
IF OBJECT_ID(N'dbo.p_GetDatabasesForSingleInstanceView', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetDatabasesForSingleInstanceView;
GO
CREATE PROCEDURE dbo.p_GetDatabasesForSingleInstanceView
    @instance_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT d.database_id, d.instance_id, d.name, d.total_page_count AS page_count, d.state, d.sysdb, d.enabled,
           d.availability, d.availability_date, d.data_page_count, d.log_page_count, d.transactions_per_sec,
           d.recovery_model, i.enabled AS instance_enabled,
           (SELECT COUNT(*) FROM dbo.alerts a WHERE a.database_id = d.database_id AND a.utc_ended IS NULL AND a.utc_cleared IS NULL) AS alert_count
    FROM dbo.v_DatabaseSummaries d
    JOIN dbo.instances i ON i.instance_id = d.instance_id
    WHERE d.instance_id = @instance_id
    ORDER BY d.name;
END
GO
