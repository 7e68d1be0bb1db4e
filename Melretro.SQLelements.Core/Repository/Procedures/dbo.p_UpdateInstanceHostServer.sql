-- Links the host to the server collected for it.
IF OBJECT_ID(N'dbo.p_UpdateInstanceHostServer', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_UpdateInstanceHostServer;
GO
CREATE PROCEDURE dbo.p_UpdateInstanceHostServer
    @instance_host_id int,
    @server_id        int
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.instance_hosts SET server_id = @server_id WHERE instance_host_id = @instance_host_id;
END
GO
