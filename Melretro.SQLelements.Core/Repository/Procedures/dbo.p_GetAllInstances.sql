-- Every instance: registered, discovered and removed ones (the callers pick).
IF OBJECT_ID(N'dbo.p_GetAllInstances', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetAllInstances;
GO
CREATE PROCEDURE dbo.p_GetAllInstances
AS
BEGIN
    SET NOCOUNT ON;

    SELECT * FROM dbo.v_Instances ORDER BY name;
END
GO
