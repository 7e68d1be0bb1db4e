-- The instances in @instance_ids, a comma separated list of instance ids (empty: none), as
-- InstanceSummary reads them: their databases (those disabled among them), data and log pages and
-- transactions per second, their open alerts not cleared (of the instance itself and of its
-- databases), and their latest availability and response time.
IF OBJECT_ID(N'dbo.p_GetInstanceSummaries', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetInstanceSummaries;
GO
CREATE PROCEDURE dbo.p_GetInstanceSummaries
    @instance_ids nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;

    SELECT i.instance_id, i.name, i.enabled, i.sql_version, i.location, i.owner, i.port, i.transactions, i.response_time,
           i.availability, i.availability_code, i.availability_date,
           ISNULL(d.database_count, 0) AS database_count, ISNULL(d.disabled_database_count, 0) AS disabled_database_count,
           ISNULL(d.data_page_count, 0) AS data_page_count, ISNULL(d.log_page_count, 0) AS log_page_count,
           ISNULL(d.transactions_per_sec, 0) AS transactions_per_sec,
           ISNULL(a.instance_alert_count, 0) AS instance_alert_count, ISNULL(a.database_alert_count, 0) AS database_alert_count
    FROM dbo.instances i
    LEFT JOIN (SELECT instance_id, COUNT(*) AS database_count, SUM(CASE WHEN enabled = 0 THEN 1 ELSE 0 END) AS disabled_database_count,
                      SUM(data_page_count) AS data_page_count, SUM(log_page_count) AS log_page_count,
                      SUM(transactions_per_sec) AS transactions_per_sec
               FROM dbo.v_DatabaseSummaries
               GROUP BY instance_id) d
        ON d.instance_id = i.instance_id
    LEFT JOIN (SELECT instance_id, SUM(CASE WHEN database_id IS NULL THEN 1 ELSE 0 END) AS instance_alert_count,
                      SUM(CASE WHEN database_id IS NULL THEN 0 ELSE 1 END) AS database_alert_count
               FROM dbo.alerts
               WHERE utc_ended IS NULL AND utc_cleared IS NULL
               GROUP BY instance_id) a
        ON a.instance_id = i.instance_id
    WHERE N',' + @instance_ids + N',' LIKE N'%,' + CAST(i.instance_id AS nvarchar(12)) + N',%'
    ORDER BY i.name;
END
GO
