-- The registered instances not removed, with their databases and the server they run on now,
-- for the instance views.
IF OBJECT_ID(N'dbo.p_GetInstanceViewInstances', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetInstanceViewInstances;
GO
CREATE PROCEDURE dbo.p_GetInstanceViewInstances
AS
BEGIN
    SET NOCOUNT ON;

    SELECT i.instance_id, i.name, i.response_time, i.sql_version, i.sql_edition, i.owner, i.location, i.first_discovered,
           i.last_discovered, i.availability, i.availability_date, i.enabled, i.[clustered],
           ISNULL(d.total_database_count, 0) AS total_database_count,
           ISNULL(d.total_database_page_count, 0) AS total_database_page_count,
           s.server_id AS hostid, s.name AS hostname, s.domain AS host_domain, c.cpu_name AS host_cpu_name,
           c.physical_cores AS host_physical_cores, c.logical_cores AS host_logical_cores, c.is_virtual AS host_is_virtual
    FROM dbo.instances i
    LEFT JOIN (SELECT instance_id, COUNT(*) AS total_database_count, SUM(total_page_count) AS total_database_page_count
               FROM dbo.v_DatabaseSummaries
               GROUP BY instance_id) d
        ON d.instance_id = i.instance_id
    LEFT JOIN dbo.instance_hosts h ON h.instance_host_id = i.active_instance_host_id
    LEFT JOIN dbo.servers s ON s.server_id = h.server_id
    LEFT JOIN dbo.server_configurations c ON c.server_id = s.server_id
    WHERE i.registered_date IS NOT NULL AND i.deleted_date IS NULL
    ORDER BY i.name;
END
GO
