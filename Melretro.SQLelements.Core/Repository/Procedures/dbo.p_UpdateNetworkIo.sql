-- Records an IO sample of the network adapter.
IF OBJECT_ID(N'dbo.p_UpdateNetworkIo', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_UpdateNetworkIo;
GO
CREATE PROCEDURE dbo.p_UpdateNetworkIo
    @network_adapter_id   int,
    @bytes_sent_per_sec   bigint,
    @bytes_rec_per_sec    bigint,
    @packets_sent_per_sec bigint,
    @packets_rec_per_sec  bigint
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @now datetime = GETUTCDATE();

    UPDATE dbo.network_adapters
    SET bytes_sent_per_sec = @bytes_sent_per_sec, bytes_rec_per_sec = @bytes_rec_per_sec,
        packets_sent_per_sec = @packets_sent_per_sec, packets_rec_per_sec = @packets_rec_per_sec, io_date = @now
    WHERE network_adapter_id = @network_adapter_id;

    IF @@ROWCOUNT > 0
        INSERT INTO dbo.network_io_history (network_adapter_id, bytes_sent_per_sec, bytes_rec_per_sec, packets_sent_per_sec,
            packets_rec_per_sec, io_date)
        VALUES (@network_adapter_id, @bytes_sent_per_sec, @bytes_rec_per_sec, @packets_sent_per_sec, @packets_rec_per_sec, @now);
END
GO
