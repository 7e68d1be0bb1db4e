-- One row per performance sample of a database.
IF OBJECT_ID(N'dbo.database_performance_history', N'U') IS NULL
    CREATE TABLE dbo.database_performance_history
    (
        database_performance_history_id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_database_performance_history PRIMARY KEY,
        database_id          int      NOT NULL,
        transactions_per_sec bigint   NOT NULL,
        performance_date     datetime NOT NULL
    );
GO
