-- Records an IO sample of the volume.
IF OBJECT_ID(N'dbo.p_UpdateVolumeIo', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_UpdateVolumeIo;
GO
CREATE PROCEDURE dbo.p_UpdateVolumeIo
    @volume_id         int,
    @reads_per_sec     bigint,
    @writes_per_sec    bigint,
    @avg_queue_length  decimal(20,0),
    @percent_disk_time decimal(20,0),
    @percent_idle_time decimal(20,0)
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @now datetime = GETUTCDATE();

    UPDATE dbo.volumes
    SET reads_per_sec = @reads_per_sec, writes_per_sec = @writes_per_sec, avg_queue_length = @avg_queue_length,
        percent_disk_time = @percent_disk_time, percent_idle_time = @percent_idle_time, io_date = @now
    WHERE volume_id = @volume_id;

    IF @@ROWCOUNT > 0
        INSERT INTO dbo.volume_io_history (volume_id, reads_per_sec, writes_per_sec, avg_queue_length, percent_disk_time,
            percent_idle_time, io_date)
        VALUES (@volume_id, @reads_per_sec, @writes_per_sec, @avg_queue_length, @percent_disk_time, @percent_idle_time, @now);
END
GO
