-- How many instances are registered and not removed: the servers the licence counts.
IF OBJECT_ID(N'dbo.p_CountRegisteredInstances', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_CountRegisteredInstances;
GO
CREATE PROCEDURE dbo.p_CountRegisteredInstances
AS
BEGIN
    SET NOCOUNT ON;

    SELECT COUNT(*) FROM dbo.instances WHERE registered_date IS NOT NULL AND deleted_date IS NULL;
END
GO
