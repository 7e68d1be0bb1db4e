-- The IO samples of the volume kept in the repository, oldest first.
IF OBJECT_ID(N'dbo.p_GetVolumeIoHistory', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetVolumeIoHistory;
GO
CREATE PROCEDURE dbo.p_GetVolumeIoHistory
    @volume_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT volume_io_history_id, volume_id, reads_per_sec, writes_per_sec, avg_queue_length, percent_disk_time,
           percent_idle_time, io_date
    FROM dbo.volume_io_history
    WHERE volume_id = @volume_id
    ORDER BY io_date, volume_io_history_id;
END
GO
