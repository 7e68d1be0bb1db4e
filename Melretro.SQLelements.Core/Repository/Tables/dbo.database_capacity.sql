-- One row per capacity sample of a database: its data and log pages and how full they are (NULL
-- when unknown).
IF OBJECT_ID(N'dbo.database_capacity', N'U') IS NULL
    CREATE TABLE dbo.database_capacity
    (
        database_capacity_id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_database_capacity PRIMARY KEY,
        database_id       int      NOT NULL,
        data_page_count   bigint   NOT NULL,
        log_page_count    bigint   NOT NULL,
        data_percent_used tinyint  NULL,
        log_percent_used  tinyint  NULL,
        [timestamp]       datetime NOT NULL CONSTRAINT DF_database_capacity_timestamp DEFAULT GETUTCDATE()
    );
GO
