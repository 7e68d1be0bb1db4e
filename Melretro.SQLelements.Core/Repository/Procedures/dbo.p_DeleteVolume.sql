-- Deletes a volume with its mount points and history.
IF OBJECT_ID(N'dbo.p_DeleteVolume', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_DeleteVolume;
GO
CREATE PROCEDURE dbo.p_DeleteVolume
    @volume_id int
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    BEGIN TRANSACTION;

    DELETE FROM dbo.mount_points WHERE volume_id = @volume_id;
    DELETE FROM dbo.volume_io_history WHERE volume_id = @volume_id;
    DELETE FROM dbo.volume_capacity_history WHERE volume_id = @volume_id;
    DELETE FROM dbo.volumes WHERE volume_id = @volume_id;

    COMMIT TRANSACTION;
END
GO
