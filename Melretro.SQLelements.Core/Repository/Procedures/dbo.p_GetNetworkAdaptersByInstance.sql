-- The network adapters of the instance's host, removed ones included.
IF OBJECT_ID(N'dbo.p_GetNetworkAdaptersByInstance', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetNetworkAdaptersByInstance;
GO
CREATE PROCEDURE dbo.p_GetNetworkAdaptersByInstance
    @instance_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT * FROM dbo.network_adapters WHERE instance_id = @instance_id ORDER BY name;
END
GO
