-- The @count fastest growing databases of the instances monitored.
IF OBJECT_ID(N'dbo.p_GetTopDatabasesByGrowth', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetTopDatabasesByGrowth;
GO
CREATE PROCEDURE dbo.p_GetTopDatabasesByGrowth
    @count int
AS
BEGIN
    SET NOCOUNT ON;

    EXEC dbo.p_GetTopDatabasesByGrowthForInstance NULL, @count;
END
GO
