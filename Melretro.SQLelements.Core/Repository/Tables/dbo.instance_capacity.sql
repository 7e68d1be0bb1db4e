-- One row per capacity sample of an instance: its databases and their data and log pages.
IF OBJECT_ID(N'dbo.instance_capacity', N'U') IS NULL
    CREATE TABLE dbo.instance_capacity
    (
        instance_capacity_id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_instance_capacity PRIMARY KEY,
        instance_id     int      NOT NULL,
        database_count  int      NOT NULL,
        data_page_count bigint   NOT NULL,
        log_page_count  bigint   NOT NULL,
        [timestamp]     datetime NOT NULL CONSTRAINT DF_instance_capacity_timestamp DEFAULT GETUTCDATE()
    );
GO
