-- Adds the mount point @name of the volume, or finds it again if it was removed; returns its id.
IF OBJECT_ID(N'dbo.p_InsertUpdateMountPoint', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_InsertUpdateMountPoint;
GO
CREATE PROCEDURE dbo.p_InsertUpdateMountPoint
    @volume_id      int,
    @name           nvarchar(256),
    @mount_point_id int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    SET @mount_point_id = NULL;
    SELECT @mount_point_id = mount_point_id FROM dbo.mount_points WHERE volume_id = @volume_id AND name = @name;

    IF @mount_point_id IS NULL
    BEGIN
        INSERT INTO dbo.mount_points (volume_id, name) VALUES (@volume_id, @name);
        SET @mount_point_id = SCOPE_IDENTITY();
    END
    ELSE
        UPDATE dbo.mount_points
        SET removed = NULL, found = CASE WHEN removed IS NULL THEN found ELSE GETUTCDATE() END, last_update = GETUTCDATE()
        WHERE mount_point_id = @mount_point_id;
END
GO
