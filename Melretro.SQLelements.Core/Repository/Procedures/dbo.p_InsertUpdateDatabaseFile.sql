-- Adds the file @name of the database, or takes the new values of the existing one (found again
-- if it was removed); returns its id.
IF OBJECT_ID(N'dbo.p_InsertUpdateDatabaseFile', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_InsertUpdateDatabaseFile;
GO
CREATE PROCEDURE dbo.p_InsertUpdateDatabaseFile
    @database_id       int,
    @name              nvarchar(128),
    @physical_name     nvarchar(260),
    @sql_file_id       int,
    @sql_file_type     int,
    @page_count        bigint,
    @state             tinyint,
    @max_size          int,
    @growth            int,
    @is_percent_growth bit,
    @database_file_id  int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    SET @database_file_id = NULL;
    SELECT @database_file_id = database_file_id FROM dbo.database_files WHERE database_id = @database_id AND name = @name;

    IF @database_file_id IS NULL
    BEGIN
        INSERT INTO dbo.database_files (database_id, name, physical_name, sql_file_id, sql_file_type, page_count, state,
            max_size, growth, is_percent_growth)
        VALUES (@database_id, @name, @physical_name, @sql_file_id, @sql_file_type, @page_count, @state,
            @max_size, @growth, @is_percent_growth);
        SET @database_file_id = SCOPE_IDENTITY();
    END
    ELSE
        UPDATE dbo.database_files
        SET physical_name = @physical_name, sql_file_id = @sql_file_id, sql_file_type = @sql_file_type,
            page_count = @page_count, state = @state, max_size = @max_size, growth = @growth,
            is_percent_growth = @is_percent_growth, removed = NULL,
            found = CASE WHEN removed IS NULL THEN found ELSE GETUTCDATE() END, last_update = GETUTCDATE()
        WHERE database_file_id = @database_file_id;
END
GO
