-- The network adapters of the server @server_id, removed ones included.
IF OBJECT_ID(N'dbo.p_GetNetworkAdapters', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetNetworkAdapters;
GO
CREATE PROCEDURE dbo.p_GetNetworkAdapters
    @server_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT * FROM dbo.network_adapters WHERE server_id = @server_id ORDER BY name;
END
GO
