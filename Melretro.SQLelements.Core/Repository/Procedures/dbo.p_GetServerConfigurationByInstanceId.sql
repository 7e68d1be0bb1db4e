-- The configuration of the server the instance runs on now, or no row.
IF OBJECT_ID(N'dbo.p_GetServerConfigurationByInstanceId', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetServerConfigurationByInstanceId;
GO
CREATE PROCEDURE dbo.p_GetServerConfigurationByInstanceId
    @instance_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT c.*
    FROM dbo.instances i
    JOIN dbo.instance_hosts h ON h.instance_host_id = i.active_instance_host_id
    JOIN dbo.server_configurations c ON c.server_id = h.server_id
    WHERE i.instance_id = @instance_id;
END
GO
