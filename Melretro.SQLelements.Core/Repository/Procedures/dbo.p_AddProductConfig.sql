-- Stores the product setting @Name, adding it or replacing its value.
IF OBJECT_ID(N'dbo.p_AddProductConfig', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_AddProductConfig;
GO
CREATE PROCEDURE dbo.p_AddProductConfig
    @Name  nvarchar(255),
    @Value nvarchar(255)
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.product_config SET Value = @Value WHERE Name = @Name;

    IF @@ROWCOUNT = 0
        INSERT INTO dbo.product_config (Name, Value) VALUES (@Name, @Value);
END
GO
