-- The @count busiest databases (transactions per second) of the instances monitored.
IF OBJECT_ID(N'dbo.p_GetTopDatabasesByActivity', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetTopDatabasesByActivity;
GO
CREATE PROCEDURE dbo.p_GetTopDatabasesByActivity
    @count int
AS
BEGIN
    SET NOCOUNT ON;

    EXEC dbo.p_GetTopDatabasesByActivityForInstance NULL, @count;
END
GO
