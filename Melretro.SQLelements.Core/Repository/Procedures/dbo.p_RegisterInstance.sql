-- Registers the instance named @name with the given settings: an existing one (discovered, or
-- removed) is registered again as of now, otherwise a new one is added. Returns it.
IF OBJECT_ID(N'dbo.p_RegisterInstance', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_RegisterInstance;
GO
CREATE PROCEDURE dbo.p_RegisterInstance
    @instance_id                 int,
    @name                        nvarchar(256),
    @owner                       nvarchar(256),
    @location                    nvarchar(256),
    @comments                    nvarchar(max),
    @security_model              int,
    @attributes                  nvarchar(max),
    @use_ole_for_wmi             bit,
    @enabled                     bit,
    @sql_version                 nvarchar(128),
    @sql_edition                 nvarchar(128),
    @port                        int,
    @clustered                   bit,
    @case_sensitive              bit,
    @is_integrated_security_only bit
AS
BEGIN
    SET NOCOUNT ON;

    IF NOT EXISTS (SELECT 1 FROM dbo.instances WHERE name = @name)
        INSERT INTO dbo.instances (name, first_discovered, last_discovered) VALUES (@name, GETUTCDATE(), GETUTCDATE());

    SELECT @instance_id = instance_id FROM dbo.instances WHERE name = @name;

    UPDATE dbo.instances
    SET registered_date = CASE WHEN registered_date IS NULL OR deleted_date IS NOT NULL THEN GETUTCDATE() ELSE registered_date END,
        deleted_date = NULL
    WHERE instance_id = @instance_id;

    EXEC dbo.p_UpdateInstance @instance_id, @name, @owner, @location, @comments, @security_model, @attributes, @use_ole_for_wmi, @enabled,
        @sql_version, @sql_edition, @port, @clustered, @case_sensitive, @is_integrated_security_only;
END
GO
