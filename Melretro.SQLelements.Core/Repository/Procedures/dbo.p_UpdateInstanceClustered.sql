-- Records whether the instance is clustered.
IF OBJECT_ID(N'dbo.p_UpdateInstanceClustered', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_UpdateInstanceClustered;
GO
CREATE PROCEDURE dbo.p_UpdateInstanceClustered
    @instance_id int,
    @clustered   bit
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.instances SET [clustered] = @clustered, last_update = GETUTCDATE() WHERE instance_id = @instance_id;
END
GO
