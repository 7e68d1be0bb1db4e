-- Adds the volume @name of the instance's host, or takes the new values of the existing one
-- (found again if it was removed), and records its capacity; returns its id.
IF OBJECT_ID(N'dbo.p_InsertUpdateVolume', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_InsertUpdateVolume;
GO
CREATE PROCEDURE dbo.p_InsertUpdateVolume
    @instance_id  int,
    @name         nvarchar(256),
    @device_id    nvarchar(256),
    @drive_letter nvarchar(5),
    @drive_type   int,
    @capacity     bigint,
    @free_space   bigint,
    @system_name  nvarchar(256),
    @volume_id    int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    BEGIN TRANSACTION;

    SET @volume_id = NULL;
    SELECT @volume_id = volume_id FROM dbo.volumes WHERE instance_id = @instance_id AND name = @name;

    IF @volume_id IS NULL
    BEGIN
        INSERT INTO dbo.volumes (instance_id, name, device_id, drive_letter, drive_type, capacity, free_space, system_name)
        VALUES (@instance_id, @name, @device_id, @drive_letter, @drive_type, @capacity, @free_space, @system_name);
        SET @volume_id = SCOPE_IDENTITY();
    END
    ELSE
        UPDATE dbo.volumes
        SET device_id = @device_id, drive_letter = @drive_letter, drive_type = @drive_type, capacity = @capacity,
            free_space = @free_space, system_name = @system_name, removed = NULL,
            found = CASE WHEN removed IS NULL THEN found ELSE GETUTCDATE() END, last_update = GETUTCDATE()
        WHERE volume_id = @volume_id;

    INSERT INTO dbo.volume_capacity_history (volume_id, capacity, free_space) VALUES (@volume_id, @capacity, @free_space);

    COMMIT TRANSACTION;
END
GO
