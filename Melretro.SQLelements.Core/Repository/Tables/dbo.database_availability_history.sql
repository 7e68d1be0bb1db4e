-- One row per availability check of a database.
IF OBJECT_ID(N'dbo.database_availability_history', N'U') IS NULL
    CREATE TABLE dbo.database_availability_history
    (
        database_availability_history_id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_database_availability_history PRIMARY KEY,
        database_id       int      NOT NULL,
        availability      int      NOT NULL,
        status            int      NULL,
        availability_date datetime NOT NULL
    );
GO
