-- The database @database_id, or no row.
IF OBJECT_ID(N'dbo.p_GetDatabase', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetDatabase;
GO
CREATE PROCEDURE dbo.p_GetDatabase
    @database_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT * FROM dbo.v_Databases WHERE database_id = @database_id;
END
GO
