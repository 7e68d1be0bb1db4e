-- Records the server collation of the instance.
IF OBJECT_ID(N'dbo.p_UpdateInstanceCollation', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_UpdateInstanceCollation;
GO
CREATE PROCEDURE dbo.p_UpdateInstanceCollation
    @instance_id    int,
    @collation_name nvarchar(128)
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.instances SET collation_name = @collation_name, last_update = GETUTCDATE() WHERE instance_id = @instance_id;
END
GO
