-- The IO samples of the network adapter kept in the repository, oldest first.
IF OBJECT_ID(N'dbo.p_GetNetworkIoHistory', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetNetworkIoHistory;
GO
CREATE PROCEDURE dbo.p_GetNetworkIoHistory
    @network_adapter_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT network_io_history_id, network_adapter_id, bytes_sent_per_sec, bytes_rec_per_sec, packets_sent_per_sec,
           packets_rec_per_sec, io_date
    FROM dbo.network_io_history
    WHERE network_adapter_id = @network_adapter_id
    ORDER BY io_date, network_io_history_id;
END
GO
