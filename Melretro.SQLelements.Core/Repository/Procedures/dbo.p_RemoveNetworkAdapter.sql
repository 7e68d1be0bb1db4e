-- Marks a network adapter the host no longer has as removed; its history stays.
IF OBJECT_ID(N'dbo.p_RemoveNetworkAdapter', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_RemoveNetworkAdapter;
GO
CREATE PROCEDURE dbo.p_RemoveNetworkAdapter
    @network_adapter_id int
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.network_adapters
    SET removed = GETUTCDATE(), last_update = GETUTCDATE()
    WHERE network_adapter_id = @network_adapter_id AND removed IS NULL;
END
GO
