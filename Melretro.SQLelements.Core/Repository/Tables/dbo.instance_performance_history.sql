-- One row per performance sample of an instance.
IF OBJECT_ID(N'dbo.instance_performance_history', N'U') IS NULL
    CREATE TABLE dbo.instance_performance_history
    (
        instance_performance_history_id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_instance_performance_history PRIMARY KEY,
        instance_id            int      NOT NULL,
        percent_processor_time int      NULL,
        percent_memory         int      NULL,
        user_connections       smallint NULL,
        logins_per_sec         bigint   NULL,
        logouts_per_sec        bigint   NULL,
        transactions           bigint   NULL,
        performance_date       datetime NOT NULL
    );
GO
