-- Deletes a mount point.
IF OBJECT_ID(N'dbo.p_DeleteMountPoint', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_DeleteMountPoint;
GO
CREATE PROCEDURE dbo.p_DeleteMountPoint
    @mount_point_id int
AS
BEGIN
    SET NOCOUNT ON;

    DELETE FROM dbo.mount_points WHERE mount_point_id = @mount_point_id;
END
GO
