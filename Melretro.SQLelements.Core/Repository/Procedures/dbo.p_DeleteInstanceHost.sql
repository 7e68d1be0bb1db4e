-- Deletes a host the instance no longer runs on (it is then no longer its active host).
IF OBJECT_ID(N'dbo.p_DeleteInstanceHost', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_DeleteInstanceHost;
GO
CREATE PROCEDURE dbo.p_DeleteInstanceHost
    @instance_host_id int
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.instances SET active_instance_host_id = NULL WHERE active_instance_host_id = @instance_host_id;
    DELETE FROM dbo.instance_hosts WHERE instance_host_id = @instance_host_id;
END
GO
