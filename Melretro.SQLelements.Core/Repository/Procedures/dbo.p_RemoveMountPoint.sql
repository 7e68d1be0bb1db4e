-- Marks a mount point the volume no longer has as removed.
IF OBJECT_ID(N'dbo.p_RemoveMountPoint', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_RemoveMountPoint;
GO
CREATE PROCEDURE dbo.p_RemoveMountPoint
    @mount_point_id int
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.mount_points SET removed = GETUTCDATE(), last_update = GETUTCDATE() WHERE mount_point_id = @mount_point_id AND removed IS NULL;
END
GO
