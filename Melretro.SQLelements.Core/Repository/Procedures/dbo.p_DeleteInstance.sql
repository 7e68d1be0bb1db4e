-- Removes the instance from monitoring; its row and history stay until it is restored.
IF OBJECT_ID(N'dbo.p_DeleteInstance', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_DeleteInstance;
GO
CREATE PROCEDURE dbo.p_DeleteInstance
    @instance_id int
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.instances
    SET deleted_date = GETUTCDATE(), last_update = GETUTCDATE()
    WHERE instance_id = @instance_id AND deleted_date IS NULL;
END
GO
