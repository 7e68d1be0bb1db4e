-- Adds the network adapter @name of the instance's host, or takes the new addresses of the
-- existing one (found again if it was removed); links it to the server the instance runs on
-- now. Returns its id.
IF OBJECT_ID(N'dbo.p_InsertUpdateNetworkAdapter', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_InsertUpdateNetworkAdapter;
GO
CREATE PROCEDURE dbo.p_InsertUpdateNetworkAdapter
    @instance_id        int,
    @name               nvarchar(256),
    @ip_addresses       nvarchar(max),
    @network_adapter_id int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @server_id int;
    SELECT @server_id = h.server_id
    FROM dbo.instances i
    JOIN dbo.instance_hosts h ON h.instance_host_id = i.active_instance_host_id
    WHERE i.instance_id = @instance_id;

    SET @network_adapter_id = NULL;
    SELECT @network_adapter_id = network_adapter_id FROM dbo.network_adapters WHERE instance_id = @instance_id AND name = @name;

    IF @network_adapter_id IS NULL
    BEGIN
        INSERT INTO dbo.network_adapters (instance_id, server_id, name, ip_addresses)
        VALUES (@instance_id, @server_id, @name, @ip_addresses);
        SET @network_adapter_id = SCOPE_IDENTITY();
    END
    ELSE
        UPDATE dbo.network_adapters
        SET server_id = ISNULL(@server_id, server_id), ip_addresses = @ip_addresses, removed = NULL,
            found = CASE WHEN removed IS NULL THEN found ELSE GETUTCDATE() END, last_update = GETUTCDATE()
        WHERE network_adapter_id = @network_adapter_id;
END
GO
