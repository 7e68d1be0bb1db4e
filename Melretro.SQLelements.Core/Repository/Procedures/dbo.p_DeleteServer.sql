-- Deletes the server and its configuration; its hosts and network adapters lose the link.
IF OBJECT_ID(N'dbo.p_DeleteServer', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_DeleteServer;
GO
CREATE PROCEDURE dbo.p_DeleteServer
    @server_id int
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    BEGIN TRANSACTION;

    UPDATE dbo.instance_hosts SET server_id = NULL WHERE server_id = @server_id;
    UPDATE dbo.network_adapters SET server_id = NULL WHERE server_id = @server_id;
    DELETE FROM dbo.server_configurations WHERE server_id = @server_id;
    DELETE FROM dbo.servers WHERE server_id = @server_id;

    COMMIT TRANSACTION;
END
GO
