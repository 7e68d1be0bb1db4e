-- The capacity samples of the volume kept in the repository, oldest first.
IF OBJECT_ID(N'dbo.p_GetVolumeCapacityHistory', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetVolumeCapacityHistory;
GO
CREATE PROCEDURE dbo.p_GetVolumeCapacityHistory
    @volume_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT volume_capacity_history_id, volume_id, capacity, free_space, [timestamp]
    FROM dbo.volume_capacity_history
    WHERE volume_id = @volume_id
    ORDER BY [timestamp], volume_capacity_history_id;
END
GO
