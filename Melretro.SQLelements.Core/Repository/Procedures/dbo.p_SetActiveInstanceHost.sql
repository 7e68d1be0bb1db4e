-- Records the host the instance runs on now.
IF OBJECT_ID(N'dbo.p_SetActiveInstanceHost', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_SetActiveInstanceHost;
GO
CREATE PROCEDURE dbo.p_SetActiveInstanceHost
    @instance_id      int,
    @instance_host_id int
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.instances SET active_instance_host_id = @instance_host_id WHERE instance_id = @instance_id;
END
GO
