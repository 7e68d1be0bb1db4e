-- Adds the instance named @name, not registered, with the given settings (@instance_id is not
-- used: the new row gets its own), and returns it; an existing instance of that name is
-- returned unchanged.
IF OBJECT_ID(N'dbo.p_InsertInstance', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_InsertInstance;
GO
CREATE PROCEDURE dbo.p_InsertInstance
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

    IF EXISTS (SELECT 1 FROM dbo.instances WHERE name = @name)
    BEGIN
        SELECT * FROM dbo.v_Instances WHERE name = @name;
        RETURN;
    END

    INSERT INTO dbo.instances (name, first_discovered, last_discovered) VALUES (@name, GETUTCDATE(), GETUTCDATE());
    SET @instance_id = SCOPE_IDENTITY();

    EXEC dbo.p_UpdateInstance @instance_id, @name, @owner, @location, @comments, @security_model, @attributes, @use_ole_for_wmi, @enabled,
        @sql_version, @sql_edition, @port, @clustered, @case_sensitive, @is_integrated_security_only;
END
GO
