-- Whether the instance is clustered.
IF OBJECT_ID(N'dbo.p_GetInstanceClustered', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetInstanceClustered;
GO
CREATE PROCEDURE dbo.p_GetInstanceClustered
    @instance_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT [clustered] FROM dbo.instances WHERE instance_id = @instance_id;
END
GO
