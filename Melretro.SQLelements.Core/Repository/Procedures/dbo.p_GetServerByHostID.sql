-- The server of the instance host @instance_host_id, or no row.
IF OBJECT_ID(N'dbo.p_GetServerByHostID', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetServerByHostID;
GO
CREATE PROCEDURE dbo.p_GetServerByHostID
    @instance_host_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT s.server_id, s.name, s.dns_host_name, s.domain
    FROM dbo.instance_hosts h
    JOIN dbo.servers s ON s.server_id = h.server_id
    WHERE h.instance_host_id = @instance_host_id;
END
GO
