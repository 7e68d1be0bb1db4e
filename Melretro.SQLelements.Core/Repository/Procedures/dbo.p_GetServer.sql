-- The server @server_id, or no row.
IF OBJECT_ID(N'dbo.p_GetServer', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetServer;
GO
CREATE PROCEDURE dbo.p_GetServer
    @server_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT server_id, name, dns_host_name, domain FROM dbo.servers WHERE server_id = @server_id;
END
GO
