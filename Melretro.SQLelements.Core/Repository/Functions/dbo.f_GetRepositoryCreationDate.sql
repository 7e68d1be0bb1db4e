-- When the repository database was created: the start of the product's trial.
IF OBJECT_ID(N'dbo.f_GetRepositoryCreationDate', N'FN') IS NOT NULL
    DROP FUNCTION dbo.f_GetRepositoryCreationDate;
GO
CREATE FUNCTION dbo.f_GetRepositoryCreationDate()
RETURNS datetime
AS
BEGIN
    RETURN (SELECT create_date FROM sys.databases WHERE name = DB_NAME());
END
GO
