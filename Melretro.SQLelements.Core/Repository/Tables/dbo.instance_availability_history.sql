-- One row per availability check of an instance.
IF OBJECT_ID(N'dbo.instance_availability_history', N'U') IS NULL
    CREATE TABLE dbo.instance_availability_history
    (
        instance_availability_history_id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_instance_availability_history PRIMARY KEY,
        instance_id       int      NOT NULL,
        response_time     bigint   NULL,
        availability      int      NOT NULL,
        availability_code int      NULL,
        availability_date datetime NOT NULL
    );
GO
