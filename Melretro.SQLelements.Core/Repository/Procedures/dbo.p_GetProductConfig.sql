-- Every product setting.
IF OBJECT_ID(N'dbo.p_GetProductConfig', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetProductConfig;
GO
CREATE PROCEDURE dbo.p_GetProductConfig
AS
BEGIN
    SET NOCOUNT ON;

    SELECT Name, Value FROM dbo.product_config ORDER BY Name;
END
GO
