-- The last raw value of each performance counter (metric) of an instance's objects (volumes,
-- network adapters, databases, the instance itself), from which the next sample is cooked.
IF OBJECT_ID(N'dbo.raw_performance_data', N'U') IS NULL
    CREATE TABLE dbo.raw_performance_data
    (
        raw_performance_data_id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_raw_performance_data PRIMARY KEY,
        instance_id int      NOT NULL,
        metric_id   int      NOT NULL,
        object_id   int      NOT NULL,
        value       bigint   NOT NULL,
        [timestamp] bigint   NOT NULL,
        last_update datetime NOT NULL CONSTRAINT DF_raw_performance_data_last_update DEFAULT GETUTCDATE(),
        CONSTRAINT UQ_raw_performance_data UNIQUE (instance_id, metric_id, object_id)
    );
GO
