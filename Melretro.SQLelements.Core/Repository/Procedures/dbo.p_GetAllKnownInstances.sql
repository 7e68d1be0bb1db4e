-- Every instance the product knows by name, removed ones included, so that discovery does not
-- register again what a user removed.
IF OBJECT_ID(N'dbo.p_GetAllKnownInstances', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetAllKnownInstances;
GO
CREATE PROCEDURE dbo.p_GetAllKnownInstances
AS
BEGIN
    SET NOCOUNT ON;

    EXEC dbo.p_GetAllInstances;
END
GO
