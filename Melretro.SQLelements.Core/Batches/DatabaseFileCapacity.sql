-- The size and used space, in 8 KB pages, of the data and log files of every database that is
-- online and open to this login, read inside each database.
SET NOCOUNT ON;

CREATE TABLE #files (db_id int NOT NULL, name sysname NOT NULL, file_id int NOT NULL, type tinyint NOT NULL, page_count bigint NOT NULL, pages_used bigint NULL);

DECLARE @database_id int = 0, @database sysname, @sql nvarchar(max);
WHILE 1 = 1
BEGIN
    SELECT TOP (1) @database_id = database_id, @database = name
    FROM sys.databases
    WHERE database_id > @database_id AND state = 0 AND HAS_DBACCESS(name) = 1
    ORDER BY database_id;
    IF @@ROWCOUNT = 0 BREAK;

    SET @sql = N'USE ' + QUOTENAME(@database) + N';
        INSERT INTO #files (db_id, name, file_id, type, page_count, pages_used)
        SELECT DB_ID(), DB_NAME(), file_id, type, size, FILEPROPERTY(name, ''SpaceUsed'')
        FROM sys.database_files
        WHERE type IN (0, 1);';
    EXEC (@sql);
END

SELECT db_id, name, file_id, type, page_count, ISNULL(pages_used, 0) AS pages_used
FROM #files
ORDER BY db_id, file_id;

DROP TABLE #files;
