-- The databases of the instance, removed ones included.
IF OBJECT_ID(N'dbo.p_GetDatabases', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetDatabases;
GO
CREATE PROCEDURE dbo.p_GetDatabases
    @instance_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT * FROM dbo.v_Databases WHERE instance_id = @instance_id ORDER BY name;
END
GO
