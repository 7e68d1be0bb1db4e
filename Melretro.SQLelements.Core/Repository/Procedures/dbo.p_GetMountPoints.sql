-- The mount points of the volumes of the instance's host, removed ones included.
IF OBJECT_ID(N'dbo.p_GetMountPoints', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetMountPoints;
GO
CREATE PROCEDURE dbo.p_GetMountPoints
    @instance_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT m.mount_point_id, m.volume_id, v.instance_id, v.device_id, m.name, m.found, m.removed, m.last_update
    FROM dbo.mount_points m
    JOIN dbo.volumes v ON v.volume_id = m.volume_id
    WHERE v.instance_id = @instance_id
    ORDER BY m.name;
END
GO
