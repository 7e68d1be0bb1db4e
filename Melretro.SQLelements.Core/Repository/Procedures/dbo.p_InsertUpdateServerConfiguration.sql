-- Stores the configuration of the server @server_id; returns its id.
IF OBJECT_ID(N'dbo.p_InsertUpdateServerConfiguration', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_InsertUpdateServerConfiguration;
GO
CREATE PROCEDURE dbo.p_InsertUpdateServerConfiguration
    @server_id               int,
    @manufacturer            nvarchar(128),
    @os                      nvarchar(128),
    @os_version              nvarchar(128),
    @sp_major_version        smallint,
    @sp_minor_version        smallint,
    @model                   nvarchar(128),
    @is_virtual              bit,
    @physical_cores          int,
    @logical_cores           int,
    @total_physical_memory   bigint,
    @utc_offset              decimal(9,2),
    @cpu_speeds_mhz          nvarchar(max) = NULL,
    @cpu_name                nvarchar(max) = NULL,
    @clustered               bit,
    @server_configuration_id int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    SET @server_configuration_id = NULL;
    SELECT @server_configuration_id = server_configuration_id FROM dbo.server_configurations WHERE server_id = @server_id;

    IF @server_configuration_id IS NULL
    BEGIN
        INSERT INTO dbo.server_configurations (server_id, manufacturer, os, os_version, sp_major_version, sp_minor_version,
            model, is_virtual, physical_cores, logical_cores, total_physical_memory, utc_offset, cpu_speeds_mhz, cpu_name, [clustered])
        VALUES (@server_id, @manufacturer, @os, @os_version, @sp_major_version, @sp_minor_version,
            @model, @is_virtual, @physical_cores, @logical_cores, @total_physical_memory, @utc_offset, @cpu_speeds_mhz, @cpu_name, @clustered);
        SET @server_configuration_id = SCOPE_IDENTITY();
    END
    ELSE
        UPDATE dbo.server_configurations
        SET manufacturer = @manufacturer, os = @os, os_version = @os_version, sp_major_version = @sp_major_version,
            sp_minor_version = @sp_minor_version, model = @model, is_virtual = @is_virtual, physical_cores = @physical_cores,
            logical_cores = @logical_cores, total_physical_memory = @total_physical_memory, utc_offset = @utc_offset,
            cpu_speeds_mhz = @cpu_speeds_mhz, cpu_name = @cpu_name, [clustered] = @clustered, last_update = GETUTCDATE()
        WHERE server_configuration_id = @server_configuration_id;
END
GO
