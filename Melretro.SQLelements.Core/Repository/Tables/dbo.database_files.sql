-- The files of a database, by logical name; removed ones keep their row with removed set.
IF OBJECT_ID(N'dbo.database_files', N'U') IS NULL
    CREATE TABLE dbo.database_files
    (
        database_file_id  int IDENTITY(1,1) NOT NULL CONSTRAINT PK_database_files PRIMARY KEY,
        database_id       int           NOT NULL,
        name              nvarchar(128) NOT NULL,
        physical_name     nvarchar(260) NULL,
        sql_file_id       int           NOT NULL,
        sql_file_type     int           NOT NULL,
        page_count        bigint        NULL,
        state             tinyint       NULL,
        max_size          int           NULL,
        growth            int           NULL,
        is_percent_growth bit           NULL,
        found             datetime      NOT NULL CONSTRAINT DF_database_files_found DEFAULT GETUTCDATE(),
        removed           datetime      NULL,
        last_update       datetime      NOT NULL CONSTRAINT DF_database_files_last_update DEFAULT GETUTCDATE()
    );
GO
