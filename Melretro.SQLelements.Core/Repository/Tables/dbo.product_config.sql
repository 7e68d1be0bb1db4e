-- Product settings by name; ProductConfig reads each with its default and stores the default
-- when the name is missing.
IF OBJECT_ID(N'dbo.product_config', N'U') IS NULL
    CREATE TABLE dbo.product_config
    (
        Name  nvarchar(255) NOT NULL CONSTRAINT PK_product_config PRIMARY KEY,
        Value nvarchar(255) NULL
    );
GO
