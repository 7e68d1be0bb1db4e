-- The registered instances not removed, with how many databases and pages they have, for the
-- dashboard.
IF OBJECT_ID(N'dbo.p_GetDashboardInstances', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetDashboardInstances;
GO
CREATE PROCEDURE dbo.p_GetDashboardInstances
AS
BEGIN
    SET NOCOUNT ON;

    SELECT i.instance_id, i.name, i.enabled, i.response_time, i.availability, i.availability_date, i.sql_version,
           i.sql_edition, i.owner, i.location, i.[clustered],
           ISNULL(d.total_database_count, 0) AS total_database_count,
           ISNULL(d.total_database_page_count, 0) AS total_database_page_count
    FROM dbo.instances i
    LEFT JOIN (SELECT instance_id, COUNT(*) AS total_database_count, SUM(total_page_count) AS total_database_page_count
               FROM dbo.v_DatabaseSummaries
               GROUP BY instance_id) d
        ON d.instance_id = i.instance_id
    WHERE i.registered_date IS NOT NULL AND i.deleted_date IS NULL
    ORDER BY i.name;
END
GO
