-- The server the instance runs on now, or no row.
IF OBJECT_ID(N'dbo.p_GetActiveInstanceHostServer', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetActiveInstanceHostServer;
GO
CREATE PROCEDURE dbo.p_GetActiveInstanceHostServer
    @instance_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT s.server_id, s.name, s.dns_host_name, s.domain
    FROM dbo.instances i
    JOIN dbo.instance_hosts h ON h.instance_host_id = i.active_instance_host_id
    JOIN dbo.servers s ON s.server_id = h.server_id
    WHERE i.instance_id = @instance_id;
END
GO
