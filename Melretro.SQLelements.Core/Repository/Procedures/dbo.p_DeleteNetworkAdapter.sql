-- Deletes a network adapter with its history.
IF OBJECT_ID(N'dbo.p_DeleteNetworkAdapter', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_DeleteNetworkAdapter;
GO
CREATE PROCEDURE dbo.p_DeleteNetworkAdapter
    @network_adapter_id int
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    BEGIN TRANSACTION;

    DELETE FROM dbo.network_io_history WHERE network_adapter_id = @network_adapter_id;
    DELETE FROM dbo.network_adapters WHERE network_adapter_id = @network_adapter_id;

    COMMIT TRANSACTION;
END
GO
