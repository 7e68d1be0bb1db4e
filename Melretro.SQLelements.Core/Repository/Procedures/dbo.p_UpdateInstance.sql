-- Stores the given settings of the instance @instance_id (its name included; a NULL version or
-- edition keeps the known one) and returns it.
IF OBJECT_ID(N'dbo.p_UpdateInstance', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_UpdateInstance;
GO
CREATE PROCEDURE dbo.p_UpdateInstance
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

    UPDATE dbo.instances
    SET name = @name, owner = @owner, location = @location, comments = @comments, security_model = @security_model,
        attributes = @attributes, use_ole_for_wmi = @use_ole_for_wmi, enabled = @enabled, sql_version = ISNULL(@sql_version, sql_version),
        sql_edition = ISNULL(@sql_edition, sql_edition), port = @port, [clustered] = @clustered, case_sensitive = @case_sensitive,
        is_integrated_security_only = @is_integrated_security_only, last_update = GETUTCDATE()
    WHERE instance_id = @instance_id;

    SELECT * FROM dbo.v_Instances WHERE instance_id = @instance_id;
END
GO
