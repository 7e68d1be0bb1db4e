-- The files of the database, removed ones included.
IF OBJECT_ID(N'dbo.p_GetDatabaseFiles', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetDatabaseFiles;
GO
CREATE PROCEDURE dbo.p_GetDatabaseFiles
    @database_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT * FROM dbo.database_files WHERE database_id = @database_id ORDER BY sql_file_id;
END
GO
