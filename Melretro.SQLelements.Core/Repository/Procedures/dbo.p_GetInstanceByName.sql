-- The instance named @name, or no row.
IF OBJECT_ID(N'dbo.p_GetInstanceByName', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetInstanceByName;
GO
CREATE PROCEDURE dbo.p_GetInstanceByName
    @name nvarchar(256)
AS
BEGIN
    SET NOCOUNT ON;

    SELECT * FROM dbo.v_Instances WHERE name = @name;
END
GO
