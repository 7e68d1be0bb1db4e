-- The files of the instance's databases, removed ones included.
IF OBJECT_ID(N'dbo.p_GetDatabaseFilesByInstance', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetDatabaseFilesByInstance;
GO
CREATE PROCEDURE dbo.p_GetDatabaseFilesByInstance
    @instance_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT f.*
    FROM dbo.database_files f
    JOIN dbo.databases d ON d.database_id = f.database_id
    WHERE d.instance_id = @instance_id
    ORDER BY d.name, f.sql_file_id;
END
GO
