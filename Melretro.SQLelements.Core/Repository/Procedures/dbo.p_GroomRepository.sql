-- Trims the repository: samples and availability checks older than @history_days, capacity
-- samples older than @capacity_days (kept longer for the growth views), alerts that ended and
-- databases, files, volumes, mount points and network adapters removed more than @history_days
-- ago (with their history), and raw counters not updated for as long. shared_data's
-- repository_maint_running flag is set meanwhile, so that an upgrade waits.
IF OBJECT_ID(N'dbo.p_GroomRepository', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GroomRepository;
GO
CREATE PROCEDURE dbo.p_GroomRepository
    @history_days  int = 30,
    @capacity_days int = 400
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @history datetime = DATEADD(day, -@history_days, GETUTCDATE());
    DECLARE @capacity datetime = DATEADD(day, -@capacity_days, GETUTCDATE());

    UPDATE dbo.shared_data SET [value] = 1, [datetime] = GETUTCDATE() WHERE [name] = N'repository_maint_running';
    IF @@ROWCOUNT = 0
        INSERT INTO dbo.shared_data ([name], [value]) VALUES (N'repository_maint_running', 1);

    BEGIN TRY
        DELETE FROM dbo.instance_availability_history WHERE availability_date < @history;
        DELETE FROM dbo.instance_performance_history WHERE performance_date < @history;
        DELETE FROM dbo.database_availability_history WHERE availability_date < @history;
        DELETE FROM dbo.database_performance_history WHERE performance_date < @history;
        DELETE FROM dbo.network_io_history WHERE io_date < @history;
        DELETE FROM dbo.volume_io_history WHERE io_date < @history;
        DELETE FROM dbo.raw_performance_data WHERE last_update < @history;
        DELETE FROM dbo.alerts WHERE utc_ended < @history;

        DELETE FROM dbo.instance_capacity WHERE [timestamp] < @capacity;
        DELETE FROM dbo.database_capacity WHERE [timestamp] < @capacity;
        DELETE FROM dbo.database_file_capacity WHERE [timestamp] < @capacity;
        DELETE FROM dbo.volume_capacity_history WHERE [timestamp] < @capacity;

        DECLARE @ids TABLE (id int NOT NULL PRIMARY KEY);

        INSERT INTO @ids (id)
        SELECT database_file_id FROM dbo.database_files f
        WHERE f.removed < @history OR f.database_id IN (SELECT database_id FROM dbo.databases WHERE removed < @history);
        DELETE FROM dbo.database_file_capacity WHERE database_file_id IN (SELECT id FROM @ids);
        DELETE FROM dbo.database_files WHERE database_file_id IN (SELECT id FROM @ids);
        DELETE FROM @ids;

        INSERT INTO @ids (id) SELECT database_id FROM dbo.databases WHERE removed < @history;
        DELETE FROM dbo.database_capacity WHERE database_id IN (SELECT id FROM @ids);
        DELETE FROM dbo.database_availability_history WHERE database_id IN (SELECT id FROM @ids);
        DELETE FROM dbo.database_performance_history WHERE database_id IN (SELECT id FROM @ids);
        DELETE FROM dbo.alert_thresholds WHERE database_id IN (SELECT id FROM @ids);
        DELETE FROM dbo.alerts WHERE database_id IN (SELECT id FROM @ids);
        DELETE FROM dbo.databases WHERE database_id IN (SELECT id FROM @ids);
        DELETE FROM @ids;

        DELETE FROM dbo.mount_points WHERE removed < @history;
        INSERT INTO @ids (id) SELECT volume_id FROM dbo.volumes WHERE removed < @history;
        DELETE FROM dbo.mount_points WHERE volume_id IN (SELECT id FROM @ids);
        DELETE FROM dbo.volume_io_history WHERE volume_id IN (SELECT id FROM @ids);
        DELETE FROM dbo.volume_capacity_history WHERE volume_id IN (SELECT id FROM @ids);
        DELETE FROM dbo.volumes WHERE volume_id IN (SELECT id FROM @ids);
        DELETE FROM @ids;

        INSERT INTO @ids (id) SELECT network_adapter_id FROM dbo.network_adapters WHERE removed < @history;
        DELETE FROM dbo.network_io_history WHERE network_adapter_id IN (SELECT id FROM @ids);
        DELETE FROM dbo.network_adapters WHERE network_adapter_id IN (SELECT id FROM @ids);
    END TRY
    BEGIN CATCH
        UPDATE dbo.shared_data SET [value] = 0, [datetime] = GETUTCDATE() WHERE [name] = N'repository_maint_running';
        THROW;
    END CATCH

    UPDATE dbo.shared_data SET [value] = 0, [datetime] = GETUTCDATE() WHERE [name] = N'repository_maint_running';
END
GO
