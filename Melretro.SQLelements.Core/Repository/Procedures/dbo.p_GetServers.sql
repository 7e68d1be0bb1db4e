-- Every server, by name.
IF OBJECT_ID(N'dbo.p_GetServers', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetServers;
GO
CREATE PROCEDURE dbo.p_GetServers
AS
BEGIN
    SET NOCOUNT ON;

    SELECT server_id, name, dns_host_name, domain FROM dbo.servers ORDER BY name;
END
GO
