-- The product setting @Name, or no row.
IF OBJECT_ID(N'dbo.p_GetProductConfig_byName', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetProductConfig_byName;
GO
CREATE PROCEDURE dbo.p_GetProductConfig_byName
    @Name nvarchar(255)
AS
BEGIN
    SET NOCOUNT ON;

    SELECT Name, Value FROM dbo.product_config WHERE Name = @Name;
END
GO
