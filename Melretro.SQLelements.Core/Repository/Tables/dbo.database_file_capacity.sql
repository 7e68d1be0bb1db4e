-- One row per capacity sample of a database file.
IF OBJECT_ID(N'dbo.database_file_capacity', N'U') IS NULL
    CREATE TABLE dbo.database_file_capacity
    (
        database_file_capacity_id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_database_file_capacity PRIMARY KEY,
        database_file_id int      NOT NULL,
        page_count       bigint   NOT NULL,
        percent_used     tinyint  NULL,
        [timestamp]      datetime NOT NULL CONSTRAINT DF_database_file_capacity_timestamp DEFAULT GETUTCDATE()
    );
GO
