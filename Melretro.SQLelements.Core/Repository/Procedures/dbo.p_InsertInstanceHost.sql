-- Adds the host @name to the instance unless it has it; returns the host's id.
IF OBJECT_ID(N'dbo.p_InsertInstanceHost', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_InsertInstanceHost;
GO
CREATE PROCEDURE dbo.p_InsertInstanceHost
    @instance_id      int,
    @name             nvarchar(256),
    @instance_host_id int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    SELECT @instance_host_id = instance_host_id FROM dbo.instance_hosts WHERE instance_id = @instance_id AND name = @name;

    IF @instance_host_id IS NULL
    BEGIN
        INSERT INTO dbo.instance_hosts (instance_id, name) VALUES (@instance_id, @name);
        SET @instance_host_id = SCOPE_IDENTITY();
    END
END
GO
