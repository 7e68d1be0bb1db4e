-- The @count largest databases of the instances monitored.
IF OBJECT_ID(N'dbo.p_GetTopDatabasesBySize', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetTopDatabasesBySize;
GO
CREATE PROCEDURE dbo.p_GetTopDatabasesBySize
    @count int
AS
BEGIN
    SET NOCOUNT ON;

    EXEC dbo.p_GetTopDatabasesBySizeForInstance NULL, @count;
END
GO
