-- The @count fastest growing databases of the instance (NULL: of the instances monitored).
IF OBJECT_ID(N'dbo.p_GetTopDatabasesByGrowthForInstance', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetTopDatabasesByGrowthForInstance;
GO
CREATE PROCEDURE dbo.p_GetTopDatabasesByGrowthForInstance
    @instance_id int,
    @count       int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT TOP (@count) d.*, ISNULL(g.growth_page_count, 0) AS growth_page_count
    FROM dbo.v_DatabaseSummaries d
    LEFT JOIN dbo.v_DatabaseGrowth g ON g.database_id = d.database_id
    WHERE @instance_id IS NULL OR d.instance_id = @instance_id
    ORDER BY ISNULL(g.growth_page_count, 0) DESC, d.name;
END
GO
