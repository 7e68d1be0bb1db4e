-- The hosts of the instance.
IF OBJECT_ID(N'dbo.p_GetInstanceHosts', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetInstanceHosts;
GO
CREATE PROCEDURE dbo.p_GetInstanceHosts
    @instance_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT instance_host_id, instance_id, name, server_id FROM dbo.instance_hosts WHERE instance_id = @instance_id ORDER BY name;
END
GO
