-- The instances with a host on the server @server_id, each with the server it runs on now and
-- one other server it can run on (a cluster node), by name.
IF OBJECT_ID(N'dbo.p_GetInstancesByServerID', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetInstancesByServerID;
GO
CREATE PROCEDURE dbo.p_GetInstancesByServerID
    @server_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT i.*, a.server_id AS active_server_id, a.name AS active_server_name,
           p.server_id AS passive_server_id, p.name AS passive_server_name
    FROM dbo.v_Instances i
    LEFT JOIN (SELECT h.instance_host_id, s.server_id, s.name
               FROM dbo.instance_hosts h JOIN dbo.servers s ON s.server_id = h.server_id) a
        ON a.instance_host_id = i.active_instance_host_id
    LEFT JOIN (SELECT h.instance_id, s.server_id, s.name,
                      ROW_NUMBER() OVER (PARTITION BY h.instance_id ORDER BY s.name) AS n
               FROM dbo.instance_hosts h
               JOIN dbo.instances x ON x.instance_id = h.instance_id
               JOIN dbo.servers s ON s.server_id = h.server_id
               WHERE x.active_instance_host_id IS NULL OR h.instance_host_id <> x.active_instance_host_id) p
        ON p.instance_id = i.instance_id AND p.n = 1
    WHERE EXISTS (SELECT 1 FROM dbo.instance_hosts h WHERE h.instance_id = i.instance_id AND h.server_id = @server_id)
    ORDER BY i.name;
END
GO
