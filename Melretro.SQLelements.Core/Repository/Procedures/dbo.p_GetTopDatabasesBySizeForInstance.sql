-- The @count largest databases of the instance (NULL: of the instances monitored).
IF OBJECT_ID(N'dbo.p_GetTopDatabasesBySizeForInstance', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetTopDatabasesBySizeForInstance;
GO
CREATE PROCEDURE dbo.p_GetTopDatabasesBySizeForInstance
    @instance_id int,
    @count       int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT TOP (@count) * FROM dbo.v_DatabaseSummaries WHERE @instance_id IS NULL OR instance_id = @instance_id
    ORDER BY total_page_count DESC, name;
END
GO
