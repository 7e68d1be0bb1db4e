-- Marks a volume the host no longer has, and its mount points, as removed; the history stays.
IF OBJECT_ID(N'dbo.p_RemoveVolume', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_RemoveVolume;
GO
CREATE PROCEDURE dbo.p_RemoveVolume
    @volume_id int
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.mount_points SET removed = GETUTCDATE(), last_update = GETUTCDATE() WHERE volume_id = @volume_id AND removed IS NULL;
    UPDATE dbo.volumes SET removed = GETUTCDATE(), last_update = GETUTCDATE() WHERE volume_id = @volume_id AND removed IS NULL;
END
GO
