-- Records whether the instance compares names case-sensitively.
IF OBJECT_ID(N'dbo.p_UpdateInstanceCaseSensitive', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_UpdateInstanceCaseSensitive;
GO
CREATE PROCEDURE dbo.p_UpdateInstanceCaseSensitive
    @instance_id    int,
    @case_sensitive bit
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.instances SET case_sensitive = @case_sensitive, last_update = GETUTCDATE() WHERE instance_id = @instance_id;
END
GO
