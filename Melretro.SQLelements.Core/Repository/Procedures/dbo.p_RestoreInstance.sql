-- Brings a removed instance back into monitoring.
IF OBJECT_ID(N'dbo.p_RestoreInstance', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_RestoreInstance;
GO
CREATE PROCEDURE dbo.p_RestoreInstance
    @instance_id int
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.instances
    SET deleted_date = NULL, last_update = GETUTCDATE()
    WHERE instance_id = @instance_id;
END
GO
